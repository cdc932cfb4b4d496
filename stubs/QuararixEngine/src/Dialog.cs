// QuararixEngine (stand-in for the dialog engine, see Program.cs): the dialog model, the answers
// to LOAD and EVENT, and the block calls (message box, timer, frames) the engine makes to the client.
using System;
using System.Collections.Generic;
using System.IO;
using Fenmero.Structs;
using Fenmero;
using QUARARIX;

namespace QuararixEngine
{
	// The client's own values, so that engine and client agree.
	static class K
	{
		public const short STATIC = (short)Fenmero.Controls.STATIC, EDIT = (short)Fenmero.Controls.EDIT,
			TEXT = (short)Fenmero.Controls.TEXT, DIB = (short)Fenmero.Controls.DIB,
			PUSHBUTTON = (short)Fenmero.Controls.PUSHBUTTON, CHECKBOX = (short)Fenmero.Controls.CHECKBOX,
			RADIOBUTTON = (short)Fenmero.Controls.RADIOBUTTON, COMBO = (short)Fenmero.Controls.COMBO,
			SELECTLIST = (short)Fenmero.Controls.SELECTLIST, IMAGE = (short)Fenmero.Controls.IMAGE,
			TABPAGE = (short)Fenmero.Controls.TABPAGE, TAB = (short)Fenmero.Controls.TAB,
			GROUP = (short)Fenmero.Controls.GROUP, GRID = (short)Fenmero.Controls.GRID, DATE = (short)Fenmero.Controls.DATE;
		public const int TABSTOP = (int)CtlPos.WS_TABSTOP, HIDE = (int)CtlPos.WS_HIDE,
			AUTOPOST = (int)CtlPos.WS_GROUP, HTMLBTN = (int)Py.F_HtmlBtns, PASSWORD = (int)Py.F_Password,
			CHANGE = (int)Py.F_Change, TEXTCHANGE = 1024,	// Form.MakeForm: an edit that posts when changed
			UPLOAD = (int)Py.F_AddFile;		// an edit that is a file field
		public const int ST_HIDDEN = (int)Fenmero.Utils.Constants.ST_HIDDEN, ST_GRAYED = (int)Fenmero.Utils.Constants.ST_GRAYED;
		public const short NUMERIC = (short)Fenmero.Utils.Constants.INTYPE_NUMERIC;
		public const int GRID_NOTIFY = (int)Fenmero.Global.SFS.SFS_NOTIFYSELC;
		public const short RIGHT = (short)Fenmero.Global.DTA_RIGHT, CHECK = 4;	// CHECK: ListControl's check box column
		public const int NOSEL = -2;		// a grid without a selected row, as ListControl reports it
		public const int INITIALIZE = (int)Messages.APPLET_INITIALIZE, COMMAND = (int)Messages.APPLET_COMMAND,
			WM_COMMAND = (int)Messages.WM_COMMAND, TIMER = (int)Messages.APPLET_TIMER,
			FRAMECMD = (int)Messages.APPLET_FRAMECMD, PDAOPTIMIZE = (int)Messages.APPLET_PDAOPTIMIZE,
			RECORD = (int)Messages.APPLET_RECORD, KRASPMSG = (int)Messages.APPLET_KRASPMSG;
		public const int YESNO = (int)DLGF.DLGF_YESNO, YES = (int)Exec.DF.YES;
		public const int BLCK_MSGBOX = (int)Fenmero.Connect.BLOCKTYPE.BLCK_MSGBOX,
			BLCK_SET_TIMER = (int)Fenmero.Connect.BLOCKTYPE.BLCK_SET_TIMER,
			BLCK_KILL_TIMER = (int)Fenmero.Connect.BLOCKTYPE.BLCK_KILL_TIMER,
			BLCK_SET_FRAME = (int)Fenmero.Connect.BLOCKTYPE.BLCK_SET_FRAME,
			BLCK_SET_FRAMECOM = (int)Fenmero.Connect.BLOCKTYPE.BLCK_SET_FRAMECOM;
		public const int FRAME_LEFT = (int)Fenmero.Connect.SFWindow.LEFT;
		public const int ERR_BOOT = 0xffff, ERR_EVENT = Generic.WTSE_SYSTEM_ERROR << 16;
		public const short TITLE_ID = -9999;	// Exec.SetControlDataX: the dialog's texts ([[WINDOW]]title)
	}

	public class Ctl
	{
		public short Id, Type, X, Y, Cx, Cy, InType;
		public uint Parent;
		public int Flags, State;
		public string Text = "";
		public string[] Items;			// combo and list entries
		public bool Hidden, Grayed;

		public bool HasState
		{
			get
			{
				return Type == K.CHECKBOX || Type == K.RADIOBUTTON || Type == K.COMBO || Type == K.SELECTLIST
					|| Type == K.TAB || Type == K.GRID || Type == K.DIB;
			}
		}
		public bool HasInput { get { return Type == K.EDIT || Type == K.TEXT || Type == K.DATE; } }
		public string Item { get { return Items != null && State >= 0 && State < Items.Length ? Items[State] : ""; } }
	}

	public abstract class Dialog
	{
		public uint Id;
		public string Title = "";
		public short Cx = 430, Cy = 330;
		public int FocusId;
		public readonly List<Ctl> Ctls = new List<Ctl>();
		public string[] GridHeader = new string[0];
		public int[] GridMap = new int[0];		// which field of a session row each column shows
		public short[] GridWidths = new short[0];
		public short[] GridTypes = new short[0];	// column types (ListControl's), text where none is given
		protected Session S;

		public static Dialog Create(string sProg)
		{
			switch (sProg)
			{
				case "aspmain.d": return new MainDialog();
				case "aspsecond.d": return new SecondDialog();
				case "asplist.d": return new ListDialog();
				case "htlogin.d":
				case "asppda.d": return new MobileDialog();
			}
			return null;
		}

		public Ctl Find(int id)
		{
			foreach (Ctl c in Ctls) if (c.Id == id) return c;
			return null;
		}

		protected Ctl Add(int id, short type, int x, int y, int cx, int cy, string text, int flags)
		{
			Ctl c = new Ctl { Id = (short)id, Type = type, X = (short)x, Y = (short)y, Cx = (short)cx, Cy = (short)cy, Text = text, Flags = flags };
			Ctls.Add(c);
			return c;
		}

		protected Ctl Button(int id, int x, int y, string text)
		{
			return Add(id, K.PUSHBUTTON, x, y, 60, 14, text, K.TABSTOP | K.HTMLBTN);
		}

		protected void SetText(Ctx x, int id, string text)
		{
			Ctl c = Find(id);
			c.Text = text;
			x.Set(c);
		}

		public void Open(Session s, string sArgs)
		{
			S = s;
			Build(sArgs);
		}

		protected abstract void Build(string sArgs);
		protected abstract void Command(Ctx x, int id, int code);
		protected virtual void Initialize(Ctx x) { }
		protected virtual void Timer(Ctx x) { }
		protected virtual void Other(Ctx x, int nMsg, int wp, int lp, byte[] texts) { }

		public void OnEvent(Ctx x, int nMsg, int wp, int lp, byte[] texts)
		{
			if (nMsg == K.INITIALIZE)
			{
				Initialize(x);
				x.All();
			}
			else if (nMsg == K.COMMAND || nMsg == K.WM_COMMAND || nMsg == 0)
			{
				if (Find(wp & 0xffff) != null) FocusId = wp & 0xffff;
				Command(x, wp & 0xffff, (wp >> 16) & 0xffff);
			}
			else if (nMsg == K.TIMER) Timer(x);
			else Other(x, nMsg, wp, lp, texts);
			if (x.Focus == 0) x.Focus = FocusId;
		}

		// The bytes a control's text takes in an answer: lists, combos and grids carry their entries.
		public byte[] TextOf(Ctl c)
		{
			Pack p = new Pack();
			if (c.Type == K.TAB) return null;
			if (c.Type == K.COMBO || c.Type == K.SELECTLIST)
			{
				p.Int(c.Items.Length);
				if (c.Type == K.COMBO) p.Bytes(new byte[Generic.UNI_DESCRIPTION]);
				foreach (string s in c.Items) p.CStr(s);
			}
			else if (c.Type == K.GRID)
			{
				p.Int(S.Rows.Count + 1);
				foreach (string s in GridHeader) p.CStr(s);
				foreach (string[] row in S.Rows)
					foreach (int i in GridMap) p.CStr(row[i]);
			}
			else p.CStr((c.Flags & K.PASSWORD) != 0 ? "" : c.Text);
			return p.ToArray();
		}

		public byte[] LoadAnswer(Session s)
		{
			ProtoFld p = new ProtoFld();
			Pack pk = new Pack().Bytes(new byte[ProtoFld.STRUCT_SIZE]);
			p.dwDlgID = Id;
			p.nUnionVar = pk.Pos;		// WindowDesc
			pk.Fixed("Verdana", WindowDesc.LF_FACESIZE).Short(90).Fixed(Title, WindowDesc.MAX_TITLE)
				.Short(Cx).Short(Cy).Short(3).Short(1).Short(0).Short(0)
				.Fixed("stand-in", WindowDesc.MAX_KRP_VERSION).Fixed("", WindowDesc.MAX_IMAGE);
			p.nOffsetFonts = pk.Pos;
			p.nFonts = 2;
			pk.Short(1).Fixed("Verdana", FenmeroFont.LF_FACESIZE).Short(90).Short(0);
			pk.Short(2).Fixed("Verdana", FenmeroFont.LF_FACESIZE).Short(90).Short(2);	// bold
			p.nOffsetColors = pk.Pos;
			p.nColors = 3;
			pk.Short(1).Int(0x000000).Short(2).Int(0x800000).Short(3).Int(0xF4ECE8);	// COLORREF 0x00BBGGRR

			Pack texts = new Pack();
			p.nOffsetControls = pk.Pos;
			p.nControls = Ctls.Count;
			foreach (Ctl c in Ctls)
			{
				FenmeroControl fc = new FenmeroControl();
				fc.nType = c.Type; fc.nParentID = c.Parent; fc.nCtrlID = c.Id;
				fc.x = c.X; fc.y = c.Y; fc.cx = c.Cx; fc.cy = c.Cy;
				fc.dwFlags1 = c.Flags | (c.Hidden ? K.HIDE : 0);
				fc.nFont = (short)(c.Type == K.STATIC && c.Id == 1 ? 2 : 1);
				fc.nClrf = (short)(c.Type == K.STATIC ? 2 : 0);
				fc.nTextOffset = texts.Pos;
				texts.CStr(c.Type == K.GRID || c.Items != null || (c.Flags & K.PASSWORD) != 0 ? "" : c.Text);
				pk.Bytes(fc.ToByte());
			}
			p.nOffsetGridCtrl = pk.Pos;
			foreach (Ctl c in Ctls)
			{
				if (c.Type != K.GRID) continue;
				for (int i = 0; i < GridHeader.Length; i++)
				{
					p.nGridRows++;
					pk.Short(c.Id).Short(0).Short(i < GridTypes.Length ? GridTypes[i] : (short)0).Short(i).Short(i == 0 ? K.RIGHT : 0).Short(30).Short(0)
						.Short(0).Short(0).Short(0).Short(0).Short(GridHeader[i].Length).Short(GridWidths[i])
						.Fixed(GridHeader[i], FenmeroGrid.MAX_GRIDHEADER);
				}
			}
			p.nOffsetTexts = pk.Pos;
			pk.Bytes(texts.ToArray());
			byte[] ans = pk.ToArray();
			Buffer.BlockCopy(p.ToByte(), 0, ans, 0, ProtoFld.STRUCT_SIZE);
			return ans;
		}
	}

	// One EVENT: what changed, where the focus goes, a dialog to load next, quit; and the block calls.
	public class Ctx
	{
		public readonly Session S;
		public readonly Dialog D;
		readonly Stream m_s;
		readonly List<Ctl> m_changed = new List<Ctl>();
		bool m_bTitle;
		public int Focus;
		public string Load;
		public bool Quit;

		public Ctx(Session s, Dialog d, Stream stream)
		{
			S = s;
			D = d;
			m_s = stream;
		}

		public void Set(Ctl c)
		{
			if (!m_changed.Contains(c)) m_changed.Add(c);
		}

		public void All()
		{
			foreach (Ctl c in D.Ctls) Set(c);
			m_bTitle = true;
		}

		// Sends a block call and returns the client's answer to it.
		ProtoFld Block(ProtoFld p, Pack tail)
		{
			p.dwDlgID = D.Id;
			Pack pk = new Pack().Bytes(p.ToByte());
			if (tail != null) pk.Bytes(tail.ToArray());
			Wire.Write(m_s, pk.ToArray(), true);
			byte[] r = Wire.Read(m_s);
			if (r == null || r.Length < ProtoFld.STRUCT_SIZE) throw new IOException("no answer to block call " + p.nOpCode);
			ProtoFld a = new ProtoFld();
			a.FromByte(r);
			return a;
		}

		// The client keeps the connection open, the page asks the user, the answer comes later.
		public int MsgBox(string sMsg, string sTitle, int nFlags)
		{
			ProtoFld p = new ProtoFld();
			p.nOpCode = K.BLCK_MSGBOX;
			p.nUnionVar = ProtoFld.STRUCT_SIZE;
			int nMsg = ProtoFld.STRUCT_SIZE + 12;
			ProtoFld a = Block(p, new Pack().Int(nFlags).Int(nMsg).Int(nMsg + Wire.Ansi.GetByteCount(sMsg) + 1)
				.CStr(sMsg).CStr(sTitle));
			if (a.nOpCode == ProtoFld.CODE_QUIT) Quit = true;	// the web session ended while the box waited
			return a.nCtrlCurr;
		}

		public void SetTimer(int nMs)
		{
			ProtoFld p = new ProtoFld();
			p.nOpCode = nMs > 0 ? K.BLCK_SET_TIMER : K.BLCK_KILL_TIMER;
			p.nExecItems = nMs;
			Block(p, null);
		}

		public void Frame(int nOp, int nFrame, int nSize, string sText)
		{
			ProtoFld p = new ProtoFld();
			p.nOpCode = nOp;
			p.nCtrlCurr = (short)nFrame;
			p.nCtrlNext = (short)nSize;
			Block(p, new Pack().CStr(sText));
		}

		public byte[] Answer()
		{
			ProtoFld p = new ProtoFld();
			Pack pk = new Pack().Bytes(new byte[ProtoFld.STRUCT_SIZE]);
			p.dwDlgID = D.Id;
			p.nCtrlCurr = (short)Focus;
			p.nOpCode = Quit ? ProtoFld.CODE_QUIT : 0;
			if (Load != null)
			{
				LoadDesc ld = new LoadDesc();
				ld.szProgram = Load.ToCharArray();
				p.nExecCmd = (short)pk.Pos;
				p.nExecItems = 1;
				pk.Bytes(ld.ToByte());
			}
			Pack texts = new Pack();
			p.nOffsetControls = pk.Pos;
			if (m_bTitle)
			{
				ControlData t = new ControlData();
				t.nCtrlID = K.TITLE_ID;
				t.nTextOffset = texts.Pos;
				texts.CStr("[[WINDOW]]" + D.Title + "[[/WINDOW]]");
				pk.Bytes(t.ToByte());
				p.nControls++;
			}
			foreach (Ctl c in m_changed)
			{
				ControlData cd = new ControlData();
				cd.nCtrlID = c.Id;
				cd.dwState = (c.State << 16) | (c.Hidden ? K.ST_HIDDEN : 0) | (c.Grayed ? K.ST_GRAYED : 0)
					| ((c.Flags & K.TABSTOP) != 0 ? ControlData.CTRL_TABSTOP : 0);
				cd.intype = c.InType;
				byte[] tb = D.TextOf(c);
				cd.nTextOffset = tb == null ? -1 : texts.Pos;
				if (tb != null) texts.Bytes(tb);
				pk.Bytes(cd.ToByte());
				p.nControls++;
			}
			p.nOffsetTexts = pk.Pos;
			pk.Bytes(texts.ToArray()).Bytes(new byte[1]);
			byte[] ans = pk.ToArray();
			Buffer.BlockCopy(p.ToByte(), 0, ans, 0, ProtoFld.STRUCT_SIZE);
			return ans;
		}
	}
}
