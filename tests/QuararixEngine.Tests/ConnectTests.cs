using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Fenmero.Connect;
using Fenmero.MemOp;
using Fenmero.Structs;
using QUARARIX;
using QuararixEngine;
using Xunit;

// The 004_QUARARIX client (FenmeroSession, Fenmero.Connect) against the engine stand-in, as the pages drive it:
// boot with the login of the start request, load the start dialog, post events, answer a message box.
public class ConnectTests
{
	static readonly Engine s_engine;
	static readonly string s_dir;

	static ConnectTests()
	{
		s_dir = Path.Combine(Path.GetTempPath(), "quararixengine" + Path.GetRandomFileName()).ToLower();
		Directory.CreateDirectory(s_dir);
		s_engine = new Engine(0, new Dictionary<string, string> { { "demo", "demo" } });	// ports from the OS
		s_engine.Start();
		// Generic reads MapPath(null) + "\\settings.ini": on Linux that name holds a backslash until the path is mended
		foreach (string sName in new[] { "settings.ini", "\\settings.ini" })
			File.WriteAllText(Path.Combine(s_dir, sName),
				"inetaddr=127.0.0.1\nport=" + s_engine.Port + "\nstartdlg=aspmain.d\nlogdir=" + s_dir + "\n");
		AppDomain.CurrentDomain.SetData(".appPath", s_dir + "/");
		AppDomain.CurrentDomain.SetData(".appVPath", "/");
	}

	class Request : SimpleWorkerRequest
	{
		public Request(string query) : base("quararix.aspx", query, new StringWriter()) { }
		public override string GetKnownRequestHeader(int index)
		{
			return index == HeaderUserAgent ? "Mozilla/5.0 (X11; Linux x86_64)" : base.GetKnownRequestHeader(index);
		}
		public override string GetRemoteAddress() { return "127.0.0.1"; }
	}

	// A new web session whose first request carries the query, as Global.Session_Start sets it up.
	static FenmeroSession Session(string query)
	{
		HttpContext ctx = new HttpContext(new Request(query));
		SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("s" + Guid.NewGuid().ToString("N"),
			new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies,
			SessionStateMode.InProc, false));
		HttpContext.Current = ctx;
		Global.m_cCommon = new[] { new Common() };
		Global.m_cCommon[0].Init(ctx.Session.SessionID, false);
		return Global.m_cCommon[0].m_session;
	}

	static FenmeroSession Started()
	{
		FenmeroSession s = Session("LOGIN=demo&PASSWD=demo");
		bool bInit = false;
		Assert.True(s.StartUp(), s.GetErrorString());
		Assert.True(s.Load(ref bInit), s.GetErrorString());
		return s;
	}

	// Posts an event with the given controls changed (id, state, text), as Exec.ExecuteEvent packs it.
	static ProtoFld Post(FenmeroSession s, int nMsg, int wp, params object[][] changed)
	{
		FenmeroControl[] ctls = s.m_c.m_controls;
		List<byte> texts = new List<byte>();
		foreach (FenmeroControl c in ctls) { c.bModified = false; c.nTextOffset = -1; }
		foreach (object[] ch in changed)
		{
			FenmeroControl c = ctls.First(x => x.nCtrlID == (int)ch[0]);
			c.bModified = true;
			c.dwStateHigh = (short)(int)ch[1];
			if (ch.Length > 2)
			{
				c.nTextOffset = texts.Count;
				texts.AddRange(Encoding.GetEncoding(28591).GetBytes((string)ch[2] + "\0"));
			}
		}
		ProtoFld p = new ProtoFld();
		p.dwDlgID = s.m_c.m_dwDlgID;
		Event e = new Event();
		e.uiMsg = nMsg;
		e.wp = wp;
		e.lp = 1;
		Assert.True(s.m_c.Event(new PackStruct().MakeControlPacket(p, e, ctls, texts.ToArray())), s.m_c.m_sErrMsg);
		return new PackStruct().ParseResult(s.m_c.m_btResult);
	}

	// The text an answer gives a control, read as Exec.SetControlData reads it.
	static string Text(FenmeroSession s, int id)
	{
		byte[] res = s.m_c.m_btResult;
		ProtoFld p = new PackStruct().ParseResult(res);
		int nTexts = p.nOffsetControls + ControlData.STRUCT_SIZE * p.nControls;
		foreach (ControlData cd in new PackStruct().ExtractControls(p, res))
		{
			if (cd.nCtrlID != id) continue;
			int n = 0;
			while (res[nTexts + cd.nTextOffset + n] != 0) n++;
			return CvtAnsiToString.Cvt(res.Skip(nTexts + cd.nTextOffset).Take(n).ToArray());
		}
		return null;
	}

	static string[] Grid(FenmeroSession s)
	{
		ProtoFld p = new PackStruct().ParseResult(s.m_c.m_btResult);
		int nTexts = p.nOffsetControls + ControlData.STRUCT_SIZE * p.nControls;
		ControlData grid = new PackStruct().ExtractControls(p, s.m_c.m_btResult).First(c => c.nCtrlID == 10);
		return PackStruct.ExtractGridItems(grid.nTextOffset, s.m_c.m_btResult.Skip(nTexts).ToArray(), 4);
	}

	[Fact]
	public void Boot_checks_the_start_requests_login_against_the_user_file()
	{
		FenmeroSession s = Session("LOGIN=demo&PASSWD=wrong");
		Assert.False(s.StartUp());
		Assert.Contains("Wrong login or password for user 'demo'.", s.GetErrorString());

		s = Session("");
		Assert.False(s.StartUp());
		Assert.Contains("Login required", s.GetErrorString());

		Assert.True(Session("LOGIN=demo&PASSWD=demo").StartUp());
	}

	[Fact]
	public void Load_gives_the_start_dialog_with_every_control_type_and_its_grid_columns()
	{
		FenmeroSession s = Started();
		short[] types = s.m_c.m_controls.Select(c => c.nType).Distinct().ToArray();
		foreach (short t in new[] { Fenmero.Controls.STATIC, Fenmero.Controls.EDIT, Fenmero.Controls.TEXT, Fenmero.Controls.DIB,
			Fenmero.Controls.PUSHBUTTON, Fenmero.Controls.CHECKBOX, Fenmero.Controls.RADIOBUTTON, Fenmero.Controls.COMBO,
			Fenmero.Controls.SELECTLIST, Fenmero.Controls.IMAGE, Fenmero.Controls.TABPAGE, Fenmero.Controls.TAB,
			Fenmero.Controls.GROUP, Fenmero.Controls.GRID, Fenmero.Controls.DATE })
			Assert.Contains(t, types);
		Assert.Equal("QUARARIX start", s.m_c.m_window.sTitle);
		Assert.Equal("General,Details,2 0", s.m_c.m_controls.First(c => c.nCtrlID == 13).sText);
		Assert.Equal(Fenmero.Py.F_Password, s.m_c.m_controls.First(c => c.nCtrlID == 4).dwFlags1 & Fenmero.Py.F_Password);
		Assert.Equal(4, s.m_c.m_grid.Count(g => g.nCtrlID == 10));
		Assert.Equal(3, s.m_c.m_colors.Length);
	}

	[Fact]
	public void An_event_computes_from_the_typed_values_and_adds_a_grid_row()
	{
		FenmeroSession s = Started();
		Post(s, (int)Messages.APPLET_INITIALIZE, 0);
		Assert.Equal("[[WINDOW]]QUARARIX start[[/WINDOW]]", Text(s, -9999));
		Assert.Equal(3 * 4, Grid(s).Length);	// header and two rows

		ProtoFld p = Post(s, (int)Messages.APPLET_COMMAND, 20,
			new object[] { 2, 0, "Grace" }, new object[] { 4, 0, "pw12" }, new object[] { 5, 1 }, new object[] { 8, 2 });
		Assert.Equal("Grace: member yes, size Small, colour Blue, list (none), date " + DateTime.Today.ToString("yyMMdd")
			+ ", password 4 characters; row 3 added.", Text(s, 30));
		Assert.Equal(new[] { "3", "Grace", "J", "Blue" }, Grid(s).Skip(3 * 4).ToArray());
		Assert.Equal(2, p.nCtrlCurr);

		Post(s, (int)Messages.APPLET_COMMAND, 20, new object[] { 2, 0, "  " });
		Assert.Equal("Type a name first.", Text(s, 30));
	}

	[Fact]
	public void A_message_box_waits_for_the_users_answer_and_the_engine_acts_on_it()
	{
		FenmeroSession s = Started();
		Post(s, (int)Messages.APPLET_COMMAND, 21);
		Assert.True(s.m_bDoMsgBox);
		Assert.Equal("Delete all 2 grid rows?", s.m_msg.sMsg);
		Assert.Equal("Clear rows", s.m_msg.sTitle);
		Assert.Equal((int)DLGF.DLGF_YESNO, s.m_msg.dwFlags & (int)DLGF.DLGF_BASE);
		s.m_bDoMsgBox = false;
		Assert.True(s.m_c.ContinueEvent(s.m_c.m_dwDlgID, Exec.DF.NO));
		Assert.Equal("Kept 2 row(s).", Text(s, 30));

		Post(s, (int)Messages.APPLET_COMMAND, 21);
		Assert.True(s.m_c.ContinueEvent(s.m_c.m_dwDlgID, Exec.DF.YES));
		Assert.Equal("Deleted 2 row(s).", Text(s, 30));
		Assert.Equal(4, Grid(s).Length);	// the header alone
	}

	[Fact]
	public void Timer_block_call_new_dialog_and_quit_reach_the_client()
	{
		FenmeroSession s = Started();
		Post(s, (int)Messages.APPLET_COMMAND, 23);
		Assert.Equal(1500, s.GetTimerVal());
		Post(s, (int)Messages.APPLET_TIMER, 0);
		Assert.Equal(-1, s.GetTimerVal());
		Assert.StartsWith("Timer fired at ", Text(s, 31));

		ProtoFld p = Post(s, (int)Messages.APPLET_COMMAND, 22);
		Assert.Equal(1, p.nExecItems);
		Assert.Equal("aspsecond.d", new PackStruct().ExtractLoadPacket(p, s.m_c.m_btResult).sProgram);

		Assert.Equal(ProtoFld.CODE_QUIT, Post(s, (int)Messages.APPLET_COMMAND, 25).nOpCode);
		Assert.False(s.m_c.LoadForm("aspmain.d", "", 0));		// the engine session has ended
	}

	[Fact]
	public void An_answer_that_arrives_in_pieces_is_read_to_its_end()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		ProtoFld a = new ProtoFld();
		a.nOffsetTexts = ProtoFld.STRUCT_SIZE;
		byte[] answer = a.ToByte().Concat(Encoding.ASCII.GetBytes("the last words\0")).ToArray();
		Thread t = new Thread(() =>
		{
			using (TcpClient c = l.AcceptTcpClient())
			{
				NetworkStream s = c.GetStream();
				byte[] req = new byte[8 + ProtoFld.STRUCT_SIZE];
				for (int n = 0; n < req.Length; n += s.Read(req, n, req.Length - n)) ;
				byte[] pkt = Encoding.ASCII.GetBytes(answer.Length.ToString().PadLeft(8, '0')).Concat(answer).ToArray();
				pkt[0] = 0;		// in the clear
				s.Write(pkt, 0, pkt.Length - 5);
				s.Flush();
				Thread.Sleep(300);
				s.Write(pkt, pkt.Length - 5, 5);
			}
		});
		t.Start();
		WTSEConnect w = new WTSEConnect();
		w.SetINetAddr("127.0.0.1");
		w.SetPort(((IPEndPoint)l.LocalEndpoint).Port, 0);
		byte[] r = w.Connect(new PackStruct().MakeDisconnectPacket(new ProtoFld()));
		t.Join();
		l.Stop();
		Assert.Equal("the last words", new PackStruct().ParseResult(r).GetErrMsg(r));
	}

	[Fact]
	public void Session_end_sends_quit_and_the_engine_session_ends()
	{
		FenmeroSession s = Started();
		s.DisConnect(0);
		Assert.False(s.m_c.LoadForm("aspmain.d", "", 0));
	}
}
