<%@ Control Language="C#" AutoEventWireup="false" Inherits="QUARARIX.ListControlMob" %>
<asp:PlaceHolder id="PlaceHolder1" runat="server" />
