<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX.MainForm" EnableViewState="false" %>
<html>
<head>
<title>QUARARIX</title>
<asp:Literal id="litStyle" runat="server" />
<asp:Literal id="litJS1" runat="server" />
<asp:Literal id="litJS2" runat="server" />
</head>
<body id="Body1" runat="server">
<form id="Form1" method="post" runat="server">
<input type="hidden" id="Alert" runat="server" />
<input type="hidden" id="CtrlFocus" runat="server" />
<input type="hidden" id="Lostgotfocus" runat="server" />
<input type="hidden" id="Frames" runat="server" />
<input type="hidden" id="Cmd" runat="server" />
<input type="hidden" id="dlg" runat="server" />
<input type="hidden" id="CmdArgs" runat="server" />
<input type="hidden" id="Timer" runat="server" />
<input type="hidden" id="TimerElapsed" runat="server" />
<input type="hidden" id="List" runat="server" />
<input type="hidden" id="NewDialog" runat="server" />
<input type="hidden" id="PageHit" runat="server" />
<input type="hidden" id="mhp" runat="server" />
<input type="hidden" id="size" runat="server" />
<input type="hidden" id="PDAValue" runat="server" />
<input type="hidden" id="DlgId" runat="server" />
<asp:Label id="InvalidPage" runat="server" Visible="false">This page is out of date; it has been reloaded.</asp:Label>
<asp:PlaceHolder id="PlaceHolder1" runat="server" />
<asp:TextBox id="TextBox1" runat="server" style="display:none" />
<asp:LinkButton id="StartRecord" runat="server" Visible="false">Start recording</asp:LinkButton>
<asp:LinkButton id="StopRecord" runat="server" Visible="false">Stop recording</asp:LinkButton>
</form>
</body>
</html>
