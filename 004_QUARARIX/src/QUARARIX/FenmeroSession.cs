/*
 * Holds per-session state for a browser working through the connection object m_c: device
 * detection at construction, boot parameters, the form to load next, and small per-dialog
 * registries. The calls are expected in this order: SetStartupParams, then StartUp to boot once
 * and switch to the returned session port, then SetLoadParams and Load for each form. ReStart
 * reloads the start parameters and resets the boot flag, so the next StartUp boots again. Frame
 * layouts and frame commands build up as "|"-separated strings that GetFrames and GetCmd hand out
 * once and then clear.
 */
namespace QUARARIX
{
	using System;
	using System.Web;
	using System.Web.SessionState;

	public class FenmeroSession
	{
		public Fenmero.Connect.Connect m_c;
		public Fenmero.Structs.MsgBoxDesc m_msg;
		public bool m_bDoMsgBox = false;
		public bool m_bPhoneDevice;
		public bool m_bSmallDevice;
		public bool m_bMSIE4;
		public int m_nPhoneWidth = 210;
		public int m_nPhoneFontSize = 0;
		public bool m_bIphone = false;
		public bool m_bLogout = false;

		public string m_sSize;

		private string m_sInetAddr;
		private int m_nPort;
		private string m_sCurForm;
		private string m_sPrevForm;
		private string m_sCurArgs;
		private int m_nCurFlags;
		/// <summary>
		/// Holds one of the BOOT_ constants; StartUp boots only while this is BOOT_NOTINIT.
		/// </summary>
		public int m_nBootFlag;
		public const int BOOT_SUCCEED = 1;
		public const int BOOT_FAIL = -1;
		public const int BOOT_NOTINIT = 0;
		private uint m_dwDlgIDSaved;
		private Fenmero.Structs.FenmeroControl[] m_controlsSaved;
		private Fenmero.Structs.FenmeroGrid[] m_gridsaved;
		private string m_sSetFrame;
		private string m_sFrameCmd;
		private int m_nElapse;
		private string m_sErrorStr;
		private string m_sSessionID;
		public int m_nPageHit;
		private int m_nServicePort;
		private string m_sBootParams;
		private string m_sBootDlg;
		private bool m_bRestarted;

		/// <summary>
		/// These three arrays are parallel: entry i records the page for list control m_nCtrlID[i]
		/// on dialog m_dwDlgID[i]. They stay null until the first SetListControlPage.
		/// </summary>
		private uint[] m_dwDlgID;
		private int[] m_nCtrlID;
		private int[] m_nPage;
		private PageHit[] m_ph;

		public FenmeroSession()
		{
			m_ph = new PageHit[0];
			m_c = new Fenmero.Connect.Connect();
			m_nBootFlag = BOOT_NOTINIT;
			m_nCurFlags = 0;
			m_sSetFrame = m_sFrameCmd = "";
			m_nElapse = 0;
			m_sErrorStr = "";
			m_sSize = "";
			m_bRestarted = m_bSmallDevice = m_bMSIE4 = false;
			// Reads HttpContext.Current, so the session has to be constructed during a request.
			GetDeviceType();
		}

		private void GetDeviceType()
		{
			string ua = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
			// A missing user agent becomes "?", which matches none of the device strings.
			if(ua == null)
				ua = "?";

			string[] strDevices = new string[3];

			strDevices[0] = "windows ce";
			strDevices[1] = "palm";
			strDevices[2] = "avantgo";

			string s = ua.ToLower();

			// Any of the three strings marks a small device; "msie 4" is checked only for those.
			for(int i = 0; i < strDevices.Length; i++)
				if(s.IndexOf(strDevices[i]) != -1)
				{
					m_bSmallDevice = true;

					if(s.IndexOf("msie 4") != -1)
						m_bMSIE4 = true;
				}

			Generic.MatchPhoneDevice(ua, out m_nPhoneWidth);
			// MatchPhoneDevice writes the width through the out parameter; a zero result falls
			// back to 240.
			if(m_nPhoneWidth == 0)
				m_nPhoneWidth = 240;
			
			if(s.IndexOf("iphone") != -1)
			{
				m_bIphone = true;
			}
		}


		public int GetSessionTimeOut()
		{
			// Session.Timeout is in minutes, so 20 gives 1200.
			return(HttpContext.Current.Session.Timeout * 60); // in seconds
		}

		public string GetCurForm(ref uint dlgID)
		{
			// The dialog id comes from the connection, while the name is the last requested form.
			dlgID = m_c.m_dwDlgID;
			return(m_sCurForm);
		}

		public string GetBootDlg()
		{
			return(m_sBootDlg);
		}

		/// <summary>
		/// Searches linearly; an unknown id gets a new entry in an array one slot larger, starting
		/// at 1. Two calls for id 7 return 1, then 2.
		/// </summary>
		public int IncPageHit(uint dwDlgID)
		{
			int i;
			for(i = 0; i < m_ph.Length; i++)
			{
				if(m_ph[i].dwDlgID == dwDlgID)
					return(++m_ph[i].nHit);
			}

			PageHit[] tmp = new PageHit[m_ph.Length + 1];
			for(i = 0; i < m_ph.Length; i++)
				tmp[i] = m_ph[i];

			// After the copy loop, i equals the old length, which is the new last slot.
			tmp[i] = new PageHit();
			tmp[i].dwDlgID = dwDlgID;
			tmp[i].nHit++;

			m_ph = tmp;
			return(tmp[i].nHit);
		}

		public int GetPageHit(uint dwDlgID)
		{
			for(int i = 0; i < m_ph.Length; i++)
			{
				if(m_ph[i].dwDlgID == dwDlgID)
					return(m_ph[i].nHit);
			}
			return(0);
		}

		public void SetStartupParams(string sInetAddr, int nPort, string sDlg, string sArgs, bool bPhone)
		{
			m_sCurForm	= sDlg;

			// The boot copies stay fixed while m_sCurArgs and m_nPort change later; StartUp
			// replaces m_nPort with the session port.
			m_sBootParams = m_sCurArgs = sArgs;
			m_nServicePort = m_nPort = nPort;
			m_sInetAddr = sInetAddr;
			m_bPhoneDevice = bPhone;
		}

		public bool StartUp()
		{
			int nSessionPort;

			if(m_nBootFlag == BOOT_NOTINIT)
			{
				string ua = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
				if(ua == null)
					ua = "?";
				m_sSessionID = HttpContext.Current.Session.SessionID + "(" + ua + ")";
				Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString("STARTAR NY WTSE " + HttpContext.Current.Session.SessionID);
				// Boot returns -1 on failure; any other value becomes the port used from then on.
				nSessionPort = m_c.Boot(m_sInetAddr, m_nPort, true, m_sCurArgs);
				if(nSessionPort == -1)
				{
					m_nBootFlag = BOOT_FAIL;
					return(false);
				}
				
				m_nBootFlag = BOOT_SUCCEED;
				m_nPort = nSessionPort;
				Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(HttpContext.Current.Session.SessionID + " port=" + nSessionPort.ToString());
			}

			// After a failed boot, every call returns false until ReStart.
			if(m_nBootFlag == BOOT_FAIL)
				return(false);
			return(true);
		}

		public bool IsRestarted()
		{
			return(m_bRestarted);
		}

		public bool ReStart()
		{
			// GetStartParams fills these fields by ref. SetStartupParams then resets the current
			// form, args and port to those boot values.
			Global.m_cCommon[Global.GetSessionIndex()].m_gen.GetStartParams(ref m_sInetAddr, ref m_nServicePort, ref m_sBootDlg,
				ref m_sBootParams, ref m_bPhoneDevice);

			SetStartupParams(m_sInetAddr, m_nServicePort, m_sBootDlg, m_sBootParams, m_bPhoneDevice);

			m_sPrevForm = "";
			m_nBootFlag = BOOT_NOTINIT;
			m_bRestarted = true;
			return(true);
		}

		public bool Load(ref bool bDoInit)
		{
			// The first Load records the initial form as the boot dialog.
			if(m_sBootDlg == null)
				m_sBootDlg = m_sCurForm;

			// bDoInit is true only when the form changed since the last Load and the flags are not
			// RELOAD.
			bDoInit = (m_sCurForm != m_sPrevForm && m_nCurFlags != (int)LOADF.RELOAD);
			m_sPrevForm = m_sCurForm;

			if(m_c.LoadForm(m_sCurForm, m_sCurArgs, m_nCurFlags))
			{
				if(m_sCurForm == "asplogut.d")
					m_bLogout = true;
				return(true);
			}
			return(false);
		}

		public void DisConnect(int nSessionIndex)
		{
			m_c.DisConnect(nSessionIndex);
		}

		public Fenmero.Structs.FenmeroControl[] GetSavedControls(ref uint dlgID, ref Fenmero.Structs.FenmeroGrid[] grid)
		{
			dlgID = m_dwDlgIDSaved;
			grid = m_gridsaved;
			return(m_controlsSaved);
		}

		public void SaveControls(uint dlgID, Fenmero.Structs.FenmeroControl[] controls, Fenmero.Structs.FenmeroGrid[] grid)
		{
			m_controlsSaved = controls;
			m_dwDlgIDSaved = dlgID;
			m_gridsaved = grid;
		}

		public Fenmero.Structs.FenmeroControl[] GetControls(ref uint dlgID)
		{
			dlgID = m_c.m_dwDlgID;	
			return(m_c.m_controls);
		}

		public Fenmero.Structs.FenmeroGrid[] GetGridDesc()
		{
			return(m_c.m_grid);
		}
		public Fenmero.Structs.WindowDesc GetWindow()
		{
			return(m_c.m_window);
		}

		public Fenmero.Structs.FenmeroColor[] GetColors()
		{
			return(m_c.m_colors);
		}

		public Fenmero.Structs.FenmeroFont[] GetFonts()
		{
			return(m_c.m_fonts);
		}

		public void SetLoadParams(string sDlg, string sArgs, int nFlags)
		{
			// When no args are given, the text after the first space becomes the args. For
			// example, "x.d 12 3" gives form "x.d" and args "12 3".
			if(sArgs.Length == 0)
			{
				int pos = sDlg.IndexOf(' ');
				if(pos != -1)
				{
					sArgs = sDlg.Substring(pos+1);
					sDlg = sDlg.Substring(0, pos);
				}
			}

			// An empty name keeps the current form, but args and flags are still replaced.
			if(sDlg.Length > 0)
			{
				// Requests for the same name alternate between "a.d " and "a.d", so Load always
				// sees a change and sets bDoInit.
				if(m_sCurForm == sDlg)
					sDlg += " ";	// Force Load
				m_sCurForm = sDlg;
			}

			m_sCurArgs = sArgs;
			m_nCurFlags = nFlags;
		}

		/// <summary>
		/// This value is read once; the next call returns "" unless AddFrame ran in between.
		/// </summary>
		public string GetFrames()
		{
			String s = m_sSetFrame;
			m_sSetFrame = "";

			return(s);
		}

		public string GetCmd()
		{
			String s = m_sFrameCmd;
			m_sFrameCmd = "";

			return(s);
		}

		public void SetTimerVal(int nElapse)
		{
			m_nElapse = nElapse;
		}

		public int GetTimerVal()
		{
			return(m_nElapse);
		}

		/// <summary>
		/// Appends "location,text" entries joined by "|", such as "M,x|P,y". Frame values without a
		/// case keep "L", and a null argument clears the list.
		/// </summary>
		public void AddFrameCmd(Fenmero.Structs.SetFramesDesc sfd)
		{
			String s;

			if(sfd != null)
			{
				string loc = "L";

				switch(sfd.nFrame)
				{
					case (int)Fenmero.Connect.SFWindow.MIDDLE:
						loc = "M";
						break;
					case (int)Fenmero.Connect.SFWindow.LEFT:
						loc = "L";
						break;
					case (int)Fenmero.Connect.SFWindow.TOP:
						loc = "T";
						break;
					case (int)Fenmero.Connect.SFWindow.RIGHT:
						loc = "R";
						break;
					case (int)Fenmero.Connect.SFWindow.BOTTOM:
						loc = "B";
						break;
					case (int)Fenmero.Connect.SFWindow.POPUP:
						loc = "P";
						break;
				}

				s = string.Format("{0},{1}", loc, sfd.sText);

				if(m_sFrameCmd.Length > 0)
					m_sFrameCmd += "|";
				m_sFrameCmd += s;
			}
			else
			{
				m_sFrameCmd = "";
			}
		}

		/// <summary>
		/// Appends "location,size,src" entries joined by "|". A negative size becomes "*", and
		/// frame values without a case, POPUP included, keep "L". A null argument clears the list.
		/// </summary>
		public void AddFrame(Fenmero.Structs.SetFramesDesc sfd)
		{
			String s, sSrc,sLoc;

			if(sfd != null)
			{
				sSrc = "";
				sLoc = "L";
				switch(sfd.nFrame)
				{
					case (int)Fenmero.Connect.SFWindow.MIDDLE:
						sLoc = "M";
						break;
					case (int)Fenmero.Connect.SFWindow.LEFT:
						sLoc = "L";
						break;
					case (int)Fenmero.Connect.SFWindow.TOP:
						sLoc = "T";
						break;
					case (int)Fenmero.Connect.SFWindow.RIGHT:
						sLoc = "R";
						break;
					case (int)Fenmero.Connect.SFWindow.BOTTOM:
						sLoc = "B";
						break;
				}


				if(sfd.sText.Length > 0)
					sSrc = string.Format("quararix.aspx?dlg={0}", sfd.sText);

				if(sfd.nSize >= 0)
					s = string.Format("{0},{1},{2}", sLoc, sfd.nSize.ToString(), sSrc);
				else
					s = string.Format("{0},*,{1}", sLoc, sSrc);
		
				if(m_sSetFrame.Length > 0)
					m_sSetFrame += "|";
				m_sSetFrame += s;

			}
			else
				m_sSetFrame = "";
		}

		public void SetErrorString(string s)
		{
			m_sErrorStr = s;
			Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString(m_sErrorStr);
		}

		public string GetErrorString()
		{
			return(m_sErrorStr);
		}

		/// <summary>
		/// A nonzero nCtrlID overwrites its matching entry or appends a new one. nCtrlID 0 zeroes
		/// the control and page of every entry for that dialog. Because that loop never breaks, it
		/// then also appends (dlg, 0, nPage).
		/// </summary>
		public void SetListControlPage(uint dwDlgID, int nCtrlID, int nPage)
		{
			int i = 0;
			// The first call creates one-slot arrays and writes at index 0.
			if(m_dwDlgID == null)
			{
				m_dwDlgID = new uint[1];
				m_nCtrlID = new int[1];
				m_nPage = new int[1];
			}
			else
			{
				for(;i<m_dwDlgID.Length;i++)
					if(nCtrlID == 0)
					{
						if(m_dwDlgID[i]==dwDlgID)
						{
							m_nCtrlID[i] = 0;
							m_nPage[i] = 0;
						}
					}
					else if(m_dwDlgID[i]==dwDlgID && m_nCtrlID[i]==nCtrlID)
						break;

				// With no match, all three arrays grow by one, and i ends on the new slot.
				if(i==m_dwDlgID.Length)
				{
					uint[] pdDlgID = new uint[m_dwDlgID.Length+1];
					int[] pnCtrlID = new int[m_nCtrlID.Length+1];
					int[] pnPage = new int[m_nPage.Length+1];

					for(i=0;i<m_dwDlgID.Length;i++)
					{
						pdDlgID[i] = m_dwDlgID[i];
						pnCtrlID[i] = m_nCtrlID[i];
						pnPage[i] = m_nPage[i];
					}
					m_dwDlgID = pdDlgID;
					m_nCtrlID = pnCtrlID;
					m_nPage = pnPage;
				}
			}

			m_dwDlgID[i] = dwDlgID;
			m_nCtrlID[i] = nCtrlID;
			m_nPage[i] = nPage;
		}
		public int GetListControlPage(uint dwDlgID, int nCtrlID)
		{
			if(m_dwDlgID != null)
			{
				for(int i=0;i<m_dwDlgID.Length;i++)
					if(m_dwDlgID[i]==dwDlgID && m_nCtrlID[i]==nCtrlID)
						return(m_nPage[i]);
			}
			// Unknown dialog/control pairs default to page 1.
			return 1;
        }

		
		public string SessionID()
		{
			// Before StartUp sets the id, this returns the literal text "null".
			if(m_sSessionID == null)
				return("null");
			return(m_sSessionID);
		}
	}
}

/// <summary>
/// Record of a dialog id, list-control id and page, each starting at zero.
/// </summary>
internal class ListID
{
	public int nCtrlID;
	public int nPage;
	public uint dwDlgID;

	public ListID()
	{
		nCtrlID = 0;
		nPage = 0;
		dwDlgID = 0;
	}
}

/// <summary>
/// Hit counter for one dialog id, created and incremented by FenmeroSession.IncPageHit.
/// </summary>
internal class PageHit
{
	public int nHit;
	public uint dwDlgID;

	public PageHit()
	{
		nHit = 0;
		dwDlgID = 0;
	}
}
