// QuararixEngine (stand-in for the dialog engine, see Program.cs): one engine session. The client
// opens a new connection per request (BOOT, LOAD, EVENT, UNLOAD, QUIT); while an event waits for a
// message box answer the connection stays open and the answer comes on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Fenmero.Structs;

namespace QuararixEngine
{
	public class Session
	{
		readonly TcpListener m_listener;
		readonly Dictionary<string, string> m_users;
		readonly Action<Session> m_onClose;
		readonly Dictionary<string, Dialog> m_dialogs = new Dictionary<string, Dialog>();
		uint m_nNextDlg = 101;
		int m_nTimeout = 20;			// minutes, from the boot flags
		DateTime m_last = DateTime.Now;
		bool m_bEnd;

		public string User = "";
		public readonly List<string[]> Rows = new List<string[]>();	// grid rows, shared by the dialogs
		public int Computed;
		public bool Recording;
		public int Recorded;

		public Session(TcpListener l, Dictionary<string, string> users, Action<Session> onClose)
		{
			m_listener = l;
			Port = ((IPEndPoint)l.LocalEndpoint).Port;
			m_users = users;
			m_onClose = onClose;
			Rows.Add(new[] { "1", "Ada", "J", "Red" });
			Rows.Add(new[] { "2", "Linus", "N", "Blue" });
		}

		public readonly int Port;

		public void Start()
		{
			Thread t = new Thread(Run);
			t.IsBackground = true;
			t.Start();
		}

		void Run()
		{
			try
			{
				while (!m_bEnd)
				{
					if (!m_listener.Server.Poll(1000000, SelectMode.SelectRead))
					{
						if ((DateTime.Now - m_last).TotalMinutes > m_nTimeout + 1) break;
						continue;
					}
					using (TcpClient c = m_listener.AcceptTcpClient())
					{
						NetworkStream s = c.GetStream();
						s.ReadTimeout = (m_nTimeout + 1) * 60000;
						try { Serve(s); }
						catch (IOException ex) { Console.WriteLine("session {0}: {1}", Port, ex.Message); }
					}
					m_last = DateTime.Now;
				}
			}
			finally
			{
				m_listener.Stop();
				m_onClose(this);
			}
		}

		void Serve(Stream s)
		{
			byte[] req = Wire.Read(s);
			if (req == null || req.Length < ProtoFld.STRUCT_SIZE) return;
			ProtoFld p = new ProtoFld();
			p.FromByte(req);
			byte[] ans;
			switch (p.nOpCode)
			{
				case ProtoFld.CODE_BOOT: ans = Boot(req); break;
				case ProtoFld.CODE_LOADDLG: ans = Load(req); break;
				case ProtoFld.CODE_EXECEVENT: ans = Event(p, req, s); break;
				case ProtoFld.CODE_UNLOADDLG:
					foreach (var kv in m_dialogs)
						if (kv.Value.Id == p.dwDlgID) { m_dialogs.Remove(kv.Key); break; }
					ans = new ProtoFld().ToByte();
					break;
				case ProtoFld.CODE_QUIT:
					m_bEnd = true;
					ans = new ProtoFld().ToByte();
					break;
				default: ans = Error(K.ERR_EVENT, "Unknown request " + p.nOpCode); break;
			}
			Console.WriteLine("session {0}: op {1} -> {2} bytes", Port, p.nOpCode, ans.Length);
			if (m_bEnd) m_listener.Stop();		// the session's last answer: no more connections
			Wire.Write(s, ans, false);
		}

		// An error answer: the code in the opcode, the message at the texts offset.
		public static byte[] Error(int nCode, string sMsg)
		{
			ProtoFld p = new ProtoFld();
			p.nOpCode = nCode;
			p.nOffsetTexts = ProtoFld.STRUCT_SIZE;
			return new Pack().Bytes(p.ToByte()).CStr(sMsg).ToArray();
		}

		byte[] Boot(byte[] req)
		{
			int off = ProtoFld.STRUCT_SIZE;
			int dwFlags = BitConverter.ToInt32(req, off);
			if ((dwFlags >> 16) > 0) m_nTimeout = dwFlags >> 16;
			off += 4 + 2 * BootDesc.SHORT_PATH + BootDesc.MAX_LOGIN_USER + BootDesc.MAX_LOGIN_PASSWD
				+ BootDesc.MEDIUM_PATH + BootDesc.MAX_PATH;
			// szParams: 'LOGIN' 'PASSWD' 'args' from the start request
			MatchCollection m = Regex.Matches(Wire.CStr(req, off, BootDesc.MAX_PATH), "'([^']*)'");
			string sLogin = m.Count > 0 ? m[0].Groups[1].Value.Trim() : "";
			string sPasswd = m.Count > 1 ? m[1].Groups[1].Value.Trim() : "";
			string sKnown;
			if (sLogin.Length == 0 || !m_users.TryGetValue(sLogin, out sKnown) || sKnown != sPasswd)
			{
				m_bEnd = true;
				Console.WriteLine("session {0}: login refused for '{1}'", Port, sLogin);
				return Error(K.ERR_BOOT, sLogin.Length == 0 ? "Login required: give LOGIN and PASSWD."
					: "Wrong login or password for user '" + sLogin + "'.");
			}
			User = sLogin;
			Console.WriteLine("session {0}: user {1} logged in", Port, User);
			return new ProtoFld().ToByte();
		}

		byte[] Load(byte[] req)
		{
			byte[] b = new byte[LoadDesc.STRUCT_SIZE];
			Buffer.BlockCopy(req, ProtoFld.STRUCT_SIZE, b, 0, Math.Min(b.Length, req.Length - ProtoFld.STRUCT_SIZE));
			LoadDesc ld = new LoadDesc();
			ld.FromByte(b);
			string sProg = ld.sProgram.Trim().ToLower();
			Dialog d;
			if (!m_dialogs.TryGetValue(sProg, out d))
			{
				d = Dialog.Create(sProg);
				if (d == null) return Error(K.ERR_EVENT, "No dialog program '" + sProg + "'.");
				d.Id = m_nNextDlg++;
				d.Open(this, ld.sArgs);
				m_dialogs[sProg] = d;
			}
			return d.LoadAnswer(this);
		}

		byte[] Event(ProtoFld p, byte[] req, Stream s)
		{
			int off = ProtoFld.STRUCT_SIZE;
			int wp = BitConverter.ToInt32(req, off), lp = BitConverter.ToInt32(req, off + 4);
			int nMsg = BitConverter.ToInt32(req, off + 8);
			byte[] texts = new byte[Math.Max(0, req.Length - p.nOffsetTexts)];
			Buffer.BlockCopy(req, p.nOffsetTexts, texts, 0, texts.Length);

			if (Recording && nMsg != K.RECORD) Recorded++;
			if (nMsg == K.RECORD)
			{
				// recording on (wp 1) or off (wp 0); the caller sends no controls and wants none back
				Recording = wp == 1;
				if (Recording) Recorded = 0;
				ProtoFld r = new ProtoFld();
				r.dwDlgID = p.dwDlgID;
				return r.ToByte();
			}

			Dialog d = null;
			foreach (Dialog x in m_dialogs.Values)
				if (x.Id == p.dwDlgID) d = x;
			if (d == null) return Error(K.ERR_EVENT, "No dialog " + p.dwDlgID + " is open.");

			Ctx ctx = new Ctx(this, d, s);
			if (nMsg != K.INITIALIZE)
			{
				// the page was posted: take over what the user changed
				for (int i = 0; i < p.nControls; i++)
				{
					byte[] rec = new byte[ControlData.STRUCT_SIZE];
					Buffer.BlockCopy(req, p.nOffsetControls + i * ControlData.STRUCT_SIZE, rec, 0, rec.Length);
					ControlData cd = new ControlData();
					cd.FromByte(rec);
					Ctl c = d.Find(cd.nCtrlID);
					if (c == null) continue;
					if (c.HasState) c.State = (short)(cd.dwState >> 16);
					if (cd.nTextOffset >= 0 && c.HasInput) c.Text = Wire.CStr(texts, cd.nTextOffset, int.MaxValue);
					if (cd.nTextOffset >= 0 && c.Type == K.GRID)
					{
						// the grid as the client's check boxes left it: 8 spaces, then each cell ending in a 0, the header first
						int o = cd.nTextOffset + 8;
						for (int r = -1; r < Rows.Count; r++)
							foreach (int f in d.GridMap)
							{
								string v = Wire.CStr(texts, o, int.MaxValue);
								o += Wire.Ansi.GetByteCount(v) + 1;
								if (r >= 0) Rows[r][f] = v;
							}
					}
				}
			}
			d.OnEvent(ctx, nMsg, wp, lp, texts);
			if (ctx.Quit) m_bEnd = true;
			return ctx.Answer();
		}
	}
}
