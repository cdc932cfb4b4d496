<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="obrenex.Migrated_udn_fenvodex" %><asp:Label id="errorpage" runat="server" Visible="false" />
