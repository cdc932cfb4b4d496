/*
 * Drives one client session against a remote service over two connections. Boot asks the server on
 * the given port for a session port, binds a WTSEConnect to it and sends a boot packet built from
 * the current web request; Attach binds to a known session port without booting. LoadForm, Event,
 * ContinueEvent, UnloadForm and DisConnect reuse that connection, so Boot or Attach must run
 * first. Each call stores the raw reply in m_btResult, and LoadForm and Event unpack dialog fonts,
 * colors, controls, grid and window from it into public fields. Failures in Boot, LoadForm, Event
 * and ContinueEvent copy an error text to the current session.
 */
namespace Fenmero.Connect
{
	using QUARARIX;
	using Fenmero.Connect;
	using System.Web;
	using Fenmero.Structs;
	using Fenmero.MemOp;

	public class Connect
	{
		private WTSEConnect m_cWTSE;
		/// <summary>
		/// Holds 1 before booting, 2 once a session port has been obtained, and 0 after a
		/// successful boot.
		/// </summary>
		private int m_nStatus = 1;
		/// <summary>
		/// Raw reply of the most recent request, overwritten by every call that sends one.
		/// </summary>
		public byte[] m_btResult;
		/// <summary>
		/// Dialog ID from the last LoadForm reply that carried controls.
		/// </summary>
		public uint m_dwDlgID = 0;
		public FenmeroControl[] m_controls;
		public FenmeroFont[] m_fonts;
		public FenmeroColor[] m_colors;
		public WindowDesc m_window;
		public FenmeroGrid[] m_grid;
		public string m_sErrMsg;

		public int Boot(string sServer, int nPort, bool bLargeDevice, string sParams)
		{
			WTSSConnect cFENMERO = new WTSSConnect();
			byte[] btRequest = new byte[10];
			// Returns the port for the second connection, or -1 on failure.
			int nSessionPort = cFENMERO.Connect(sServer, nPort, btRequest, true);

			int nSession = QUARARIX.Global.GetSessionIndex();

			if (nSessionPort == -1)
			{
				m_sErrMsg = cFENMERO.m_sError;
				Global.m_cCommon[nSession].m_session.SetErrorString(m_sErrMsg);
				return -1;
			}

			m_nStatus++;

			m_cWTSE = new WTSEConnect();
			m_cWTSE.SetINetAddr(sServer);
			m_cWTSE.SetPort(nSessionPort, nPort);

			BootDesc cBoot = new BootDesc();
			ProtoFld cProto = new ProtoFld();

			// Division binds tighter than the shift, so the timeout in seconds is turned into
			// minutes and placed from bit 16 up: 1200 s gives 20 << 16 = 1310720.
			cBoot.dwFlags = 32 | 64 | 2;
			//Timeout in minutes
			cBoot.dwFlags |= QUARARIX.Global.m_cCommon[nSession].m_session.GetSessionTimeOut() / 60 << 16;

			if (bLargeDevice)
				cBoot.dwFlags |= 16;					//ger BootBistate som stor enhet

			string szTemp = "?";
			cBoot.szUserName = szTemp.ToCharArray();

			szTemp = "*wap*";
			cBoot.szPasswd = szTemp.ToCharArray();		// För att använda många punkter
			cBoot.szParams = sParams.ToCharArray();

			// The user agent, or "?" when it is absent, fills both the work directory and the
			// first remote info field; the client address fills the second.
			string szDir = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "?";
			string szRemote = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];

			cBoot.szWorkDir = szDir.ToCharArray();
			cBoot.szRemoteInf1 = szDir.ToCharArray();
			cBoot.szRemoteInf2 = szRemote.ToCharArray();

			if (HttpContext.Current.Request.Params["lng"] != null)
			{
				szTemp = HttpContext.Current.Request.Params["lng"];
				cBoot.dwFlags |= 4; //Anger multispråkigt (Forcerar BOOTBISTATE)
				cBoot.szLang = szTemp.ToCharArray();
			}

			cProto.nOpCode = ProtoFld.CODE_BOOT;
			cProto.nUnionVar = ProtoFld.STRUCT_SIZE;				// Position för att tala om att kolumn/grid finns

			PackStruct cParse = new PackStruct();
			
			// A null reply means the send failed, and the connection's error text is reported.
			m_btResult = m_cWTSE.Connect(cParse.MakeBootPacket(cProto, cBoot));

			if (m_btResult == null)
			{
				m_sErrMsg = m_cWTSE.m_sError;
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
				return -1;
			}
				

			cProto = cParse.ParseResult(m_btResult);

			// Only the low 16 bits are checked; all of them set marks a boot the server refused.
			if ((cProto.nOpCode & 0xffff) == 0xffff)
			{
				m_sErrMsg = "Kunde ej inititera systemet. " + cProto.GetErrMsg(m_btResult);
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
				return -1;
			}

			m_nStatus = 0;
			// On success returns the session port obtained in the first step.
			return nSessionPort;
		}
		
		public bool ReBoot()
		{
			return true;
		}

		/// <summary>
		/// Binds to an existing session port without sending a boot packet, so later requests reach
		/// that session.
		/// </summary>
		public void Attach(string sServer, int nPort, int nServicePort)
		{
			m_cWTSE = new WTSEConnect();
			m_cWTSE.SetINetAddr(sServer);
			m_cWTSE.SetPort(nPort, nServicePort);
		}
		/// <summary>
		/// Sends the quit opcode and ignores the reply, so this always returns true. Logs through
		/// the slot it is given rather than looking up the current session.
		/// </summary>
		public bool DisConnect(int nSessionIndex)
		{
			ProtoFld cProto = new ProtoFld();
			
			Global.m_cCommon[nSessionIndex].m_log.LogString("KALLAR PÅ DISCONNECT");

			cProto.nOpCode = ProtoFld.CODE_QUIT;
			PackStruct cParse = new PackStruct();
			m_btResult = m_cWTSE.Connect(cParse.MakeDisconnectPacket(cProto));
			return true;	

		}
	
		public bool ContinueEvent(uint dlgID, int nReplyCode)
		{
				
			// True only when a reply arrived; otherwise the error text is passed to the session.
			m_btResult = m_cWTSE.ContinueEvent(dlgID, nReplyCode);
			if (m_btResult == null)
			{
				m_sErrMsg = m_cWTSE.m_sError;
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
			}

			return (m_btResult != null);
		}

		public bool Event(byte[] btEvent)
		{

			m_btResult = m_cWTSE.Connect(btEvent);
			if (m_btResult == null)
			{
				m_sErrMsg = m_cWTSE.m_sError;
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
			}
			else
			{
				ProtoFld cProto = new ProtoFld();
				PackStruct cParse = new PackStruct();				
				cProto = cParse.ParseResult(m_btResult);

				// The grid is replaced only when the reply reports rows, so an earlier grid stays
				// in place otherwise.
				if (cProto.nGridRows > 0)
				{
					m_grid = cParse.GetGridDesc(cProto, m_btResult);
				}
			}
			return (m_btResult != null);
		}

		public bool LoadForm(string sForm, string sArgs, int dwFlags)
		{
			ProtoFld cProto = new ProtoFld();
			LoadDesc cLoad = new LoadDesc();

			cProto.nOpCode = ProtoFld.CODE_LOADDLG;
			cProto.nUnionVar = ProtoFld.STRUCT_SIZE;

			cLoad.szProgram = sForm.ToCharArray();
			cLoad.szArg = sArgs.ToCharArray();
			cLoad.dwFlags = dwFlags;

			PackStruct cParse = new PackStruct();
			
			m_btResult = m_cWTSE.Connect(cParse.MakeLoadPacket(cProto, cLoad));

			if (m_btResult == null)
			{
				m_sErrMsg = m_cWTSE.m_sError;
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
				return false;
			}

			cProto = cParse.ParseResult(m_btResult);

			// Unlike Boot, any nonzero opcode in the reply counts as a failure.
			if (cProto.nOpCode != 0)
			{
				m_sErrMsg = "Kunde ej starta " + sForm;
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sErrMsg);
				return false;
			}

			// Each table is replaced only when its count is positive, so a zero count leaves the
			// previous form's array in place. The dialog ID likewise changes only when controls
			// are present.
			if (cProto.nFonts > 0)
			{
				m_fonts = cParse.GetFonts(cProto, m_btResult);
			}

			if (cProto.nColors > 0)
			{
				m_colors = cParse.GetColors(cProto, m_btResult);
			}

			if (cProto.nControls > 0)
			{
				m_controls = cParse.GetControls(cProto, m_btResult);
				m_dwDlgID = cProto.dwDlgID;
			}

			if (cProto.nGridRows > 0)
			{
				m_grid = cParse.GetGridDesc(cProto, m_btResult);
			}

			// The window description is read on every successful load.
			m_window = cParse.GetWindow(cProto, m_btResult);

			// With no load flags, the list control page of this dialog is reset to zero.
			if (dwFlags == 0)
				QUARARIX.Global.m_cCommon[Global.GetSessionIndex()].m_session.SetListControlPage (m_dwDlgID, 0, 0);
			
			return true;
		}

		public bool UnloadForm(uint dlgID)
		{
			ProtoFld cProto = new ProtoFld();
			
			cProto.dwDlgID = dlgID;
			cProto.nOpCode = ProtoFld.CODE_UNLOADDLG;
			cProto.nUnionVar = ProtoFld.STRUCT_SIZE;

			// Only the header is serialized, without PackStruct. The reply is stored but not
			// checked, so this always returns true.
			m_btResult = m_cWTSE.Connect(cProto.ToByte());
			return true;
		}
	
	}
}
