<%@ Control Language="C#" AutoEventWireup="false" Inherits="QUARARIX.ListControl" %>
<asp:PlaceHolder id="PlaceHolder1" runat="server" />
