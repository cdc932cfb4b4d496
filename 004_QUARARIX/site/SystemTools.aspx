<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX.SystemTools" %>
<html>
<head><title>QUARARIX - system tools</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>Recording of the current session:</p>
<p><asp:LinkButton id="LinkButton1" runat="server">Start recording</asp:LinkButton></p>
<p><asp:LinkButton id="LinkButton2" runat="server">Stop recording</asp:LinkButton></p>
</form>
</body>
</html>
