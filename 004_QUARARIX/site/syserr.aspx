<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX.SysErr" %>
<html>
<head><title>QUARARIX - error</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><asp:Label id="Label1" runat="server">The server could not carry out the request.</asp:Label></p>
<p><asp:Label id="Label2" runat="server" /></p>
<p><asp:HyperLink id="ReLogin1" runat="server" Target="_top">Log in again</asp:HyperLink></p>
<asp:LinkButton id="LinkButton1" runat="server" Visible="false" />
</form>
</body>
</html>
