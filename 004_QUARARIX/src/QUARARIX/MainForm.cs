/*
 * Renders one application dialog per request: it builds the page's controls from dialog state held
 * in a per-session Global.m_cCommon entry and forwards user actions to an Exec engine as numbered
 * messages. Page_Load starts the session, then either resumes a pending message box from saved
 * controls or loads the current dialog, builds it into PlaceHolder1 and sends an initialize or
 * link command. Postback handlers further down run after Page_Load, find the sender in m_controls,
 * and call ExecuteEvent. ExecuteEvent copies the engine's replies (command, timer, frames, focus,
 * message text, list selection) into hidden inputs that the client scripts read. AJAX requests
 * skip rendering and get only the engine's reply data.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Fenmero;
using Fenmero.Structs;
using Fenmero.MemOp;

namespace QUARARIX
{
	/// <summary>
	/// Main page that renders the application's current dialog.
	/// </summary>
	public class MainForm : System.Web.UI.Page
	{
		private Form m_form;

		/// <summary>
		/// Broadcast text from the "br" query parameter, stored by CheckQueryString and sent to the
		/// dialog by Page_Load right after the initialize message.
		/// </summary>
		private string m_sBroadCast = "";
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
		/// <summary>
		/// Controls of the current dialog, rebuilt on every request; every postback handler looks
		/// up its sender or control ID in this array.
		/// </summary>
		private Fenmero.Structs.FenmeroControl[] m_controls;
        private Fenmero.Structs.FenmeroGrid[] m_griddesc;
        private Exec m_exec;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Alert;
		protected System.Web.UI.HtmlControls.HtmlInputHidden CtrlFocus;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Lostgotfocus;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Frames;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Cmd;
        public System.Web.UI.HtmlControls.HtmlInputHidden dlg;
		protected System.Web.UI.HtmlControls.HtmlInputHidden CmdArgs;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.HtmlControls.HtmlInputHidden Timer;
        protected System.Web.UI.HtmlControls.HtmlInputHidden TimerElapsed;
        protected System.Web.UI.HtmlControls.HtmlInputHidden List;
		protected System.Web.UI.HtmlControls.HtmlInputHidden NewDialog;
        protected System.Web.UI.WebControls.LinkButton StartRecord;
        protected System.Web.UI.WebControls.LinkButton StopRecord;
        protected System.Web.UI.HtmlControls.HtmlInputHidden PageHit;
		protected System.Web.UI.WebControls.Label InvalidPage;
		private bool m_bPageInvalid = false;
        protected System.Web.UI.HtmlControls.HtmlInputHidden mhp;
        protected System.Web.UI.WebControls.TextBox TextBox1;
        protected System.Web.UI.WebControls.Literal litStyle;
        protected System.Web.UI.HtmlControls.HtmlInputHidden size;

        /// <summary>
        /// Current dialog ID, filled through ref arguments by the session's GetCurForm, GetControls
        /// or GetSavedControls.
        /// </summary>
        uint m_dwDlgID = 0;
        protected HtmlInputHidden PDAValue;
        protected HtmlInputHidden DlgId;
        protected HtmlControl Body1;
        protected System.Web.UI.WebControls.Literal litJS1;
        protected System.Web.UI.WebControls.Literal litJS2;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
            // True only on the first request of a session, judged by the boot flag before StartUp
            // runs.
            bool bJustLogged = false;
            int nSessionId = Global.GetSessionIndex();

            // The form is rebuilt from the session on each request, so state travels in hidden
            // inputs and the session rather than view state.
            this.EnableViewState = false;
            SetCSS();
            SetJS();

			// Read before StartUp is called so the value reflects the state the request arrived
			// with.
			bJustLogged = Global.m_cCommon[nSessionId].m_session.m_nBootFlag == FenmeroSession.BOOT_NOTINIT;

            bool bSetInitialFocus;

			int nControl;
				
			// A failed startup hands the request to syserr.aspx; Server.Transfer ends the current
			// response, so nothing below runs.
			if (!Global.m_cCommon[nSessionId].m_session.StartUp())
			{
				Server.Transfer("syserr.aspx");
			}

            bSetInitialFocus = false;

            m_form = new Form();
            m_exec = new Exec();

            // A message box was pending from the previous request: rebuild the exact controls
            // saved then and resume the interrupted event with the user's answer, skipping the
            // normal dialog load.
            if (Global.m_cCommon[nSessionId].m_session.m_bDoMsgBox)
            {
                m_controls = Global.m_cCommon[nSessionId].m_session.GetSavedControls(ref m_dwDlgID, ref m_griddesc);
                m_form.MakeForm(PlaceHolder1, m_dwDlgID, m_controls, m_griddesc);

                m_form.ModifyWindow(Body1, Global.m_cCommon[nSessionId].m_session.GetWindow());
                ContinueMsgBox();
            }
            else
            {
                Frames.Value = "";
                CheckQueryString(bJustLogged);

                if (bJustLogged)
                {
                    dlg.Value = string.Empty;
                    Global.m_cCommon[nSessionId].m_log.LogString("startup");
                }
                else
                    Global.m_cCommon[nSessionId].m_log.LogString("querystring EJ startup");

                // The client-reported size wins, but phones always use the configured phone width
                // instead.
                if (size.Value != null)
                    Global.m_cCommon[nSessionId].m_session.m_sSize = size.Value;
                if (Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
                    Global.m_cCommon[nSessionId].m_session.m_sSize = Global.m_cCommon[nSessionId].m_session.m_nPhoneWidth.ToString();

                // A non-empty dlg field means a postback from a dialog already on screen (or a
                // link click), so the dialog is reloaded rather than opened fresh.
                if (dlg.Value.Length > 0 || this.Page.Request.Params["link_click"] == "true")
                    Global.m_cCommon[nSessionId].m_session.SetLoadParams(dlg.Value, "", (int)LOADF.RELOAD);

                if (!Global.m_cCommon[nSessionId].m_session.Load(ref bSetInitialFocus))
                {
                    Server.Transfer("syserr.aspx");
                }

                // Empty dlg means a fresh open: the session supplies the current form name and ID,
                // and desktop clients get initial focus.
                if (dlg.Value.Length == 0)
                {
                    dlg.Value = Global.m_cCommon[nSessionId].m_session.GetCurForm(ref m_dwDlgID);
                    mhp.Value = m_dwDlgID.ToString();
                    if (!Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
                        bSetInitialFocus = true;
                }
                else
                    bSetInitialFocus = false;

                m_controls = Global.m_cCommon[nSessionId].m_session.GetControls(ref m_dwDlgID);
                m_griddesc = Global.m_cCommon[nSessionId].m_session.GetGridDesc();

                m_form.ModifyWindow(Body1, Global.m_cCommon[nSessionId].m_session.GetWindow());
                m_form.MakeForm(PlaceHolder1, m_dwDlgID, m_controls, m_griddesc);

                // Link clicks carry the control ID in "ctrl" and are sent as a command with lp 1
                // instead of an initialize message.
                if (this.Page.Request.Params["link_click"] == "true")
                {
                    nControl = Convert.ToInt32(this.Page.Request.Params["ctrl"].ToString());
                    ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.APPLET_COMMAND, nControl, 1);				
                }
                else
                {
                    // wp is 0 when initial focus is to be set and 1 otherwise; with wp 1
                    // ExecuteEvent also restores list selections after initializing.
                    ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.APPLET_INITIALIZE, (bSetInitialFocus) ? 0 : 1, 0);

                    if (m_sBroadCast != "")
                    {
                        // Pipes in the broadcast are turned into tabs before the text is stored as
                        // control data; the index returned by AddControlData is passed as lp.
                        m_sBroadCast = m_sBroadCast.Replace('|', '\t');
                        nControl = m_exec.AddControlData(m_sBroadCast);
                        ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.APPLET_KRASPMSG, 0, nControl);
                    }

                    if (Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
                        m_form.SetTableWidth(PlaceHolder1, m_controls, Global.m_cCommon[nSessionId].m_session.m_nPhoneWidth);
                }
                Body1.Style.Add("margin-left", "0px");
                Body1.Style.Add("margin-top", "0px");
                Body1.Style.Add("margin-bottom", "0px");

                AddBodyOnLoad(Body1);

                // For AJAX requests only the engine's reply is written; Response.End aborts the
                // request, so the page is never rendered and the steps below are skipped.
                if (this.Page.Request.Params["ajax"] == "true")
                {
                    this.Response.Write(ExecAjax());                //IMPORTANT, only return data
                    this.Response.End();
                }

                DlgId.Value = m_dwDlgID.ToString();
                // These run during load, before any postback click handlers, so optimize, frame
                // and timer messages reach the dialog first.
                ExecPDAOptimize();
                ExecFrameCmd();
                ExecTimer();
            }

			
			// prevent the browser from caching the page
			Response.AddHeader("Pragma","no-cache");
			Response.CacheControl = "no-cache";
			Response.Expires = -1;

			Response.Cache.SetCacheability(HttpCacheability.NoCache);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The doctype is chosen per device and written before base.Render so it precedes all
			// page markup; small non-phone devices get none.
			string sTmp = writer.InnerWriter.ToString();

			string sDoctypeTransitional = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Frameset//EN\" \"http://www.w3.org/TR/html4/frameset.dtd\">";
			string sDoctypeMobile = "<!DOCTYPE html PUBLIC \"-//WAPFORUM//DTD XHTML Mobile 1.0//EN\"  \"http://www.wapforum.org/DTD/xhtml-mobile10.dtd\">";

            int nSessionId = Global.GetSessionIndex();
			if (Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
			{
				writer.Write(sDoctypeMobile);
			}
			else if (!Global.m_cCommon[nSessionId].m_session.m_bSmallDevice)
			{
				writer.Write(sDoctypeTransitional);
			}

			base.Render(writer);
		}

		private void SetCSS()
		{
			int nSessionId = Global.GetSessionIndex();
			// Phones pick a stylesheet by font size: exactly 100 gives menuphone2, 120 or more
			// gives menuphone4, any other value keeps menuphone.
			if (Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
			{
				litStyle.Text = "<LINK href=\"css/menuphone.css\" type=\"text/css\" rel=\"stylesheet\">";
				if (Global.m_cCommon[nSessionId].m_session.m_nPhoneFontSize == 100)
					litStyle.Text = "<LINK href=\"css/menuphone2.css\" type=\"text/css\" rel=\"stylesheet\">";
				if (Global.m_cCommon[nSessionId].m_session.m_nPhoneFontSize >= 120)
					litStyle.Text = "<LINK href=\"css/menuphone4.css\" type=\"text/css\" rel=\"stylesheet\">";
			}
			else
			{
				if (Global.m_cCommon[nSessionId].m_session.m_bSmallDevice)
				{
					if (Global.m_cCommon[nSessionId].m_session.m_bMSIE4)
						litStyle.Text = "<LINK href=\"css/menu4.css\" type=\"text/css\" rel=\"stylesheet\">";
					else
						litStyle.Text = "<LINK href=\"css/menu.css\" type=\"text/css\" rel=\"stylesheet\">";
				}
				else
					litStyle.Text = "<LINK href=\"css/menupc.css\" type=\"text/css\" rel=\"stylesheet\">";
			}
		}

		private void SetJS()
		{
			int nSessionId = Global.GetSessionIndex();

            litJS1.Text = "";
            litJS2.Text = "";

			// Phones get only the phone script; other devices get JScript1, and only full-size
			// clients also get the date picker script.
			if (Global.m_cCommon[nSessionId].m_session.m_bPhoneDevice)
			{
				litJS1.Text = "<script src='JScriptPhone.js'></script>";
			}
			else
			{
				litJS1.Text = "<script src='JScript1.js'></script>";
				if (Global.m_cCommon[nSessionId].m_session.m_bSmallDevice)
				{
				}
				else
					litJS2.Text = "<script src='DatePick.js'></script>";
			}
		}
		
		//PDA OPTIMIZE GET -----------------------------------------------------------------------------------------
		private void ExecPDAOptimize()
		{
			//data in PDAValue, format   104,1,data where "dialog,1=getctrl,data"
			string sDlgID, sCtrl, sRes = "";
			int nComma;

			if (PDAValue.Value.Length == 0) return;

			if ((nComma = PDAValue.Value.IndexOf(',')) != -1)
			{
				sDlgID = PDAValue.Value.Substring(0, nComma);
				sRes = PDAValue.Value.Substring(nComma+1);					//remove dialog
				if ((nComma = sRes.IndexOf(',')) != -1)
				{
					sCtrl = sRes.Substring(0, nComma);
					sRes = sRes.Substring(nComma+1);					//remove message
					if (sRes.Length > 0)
					{
						m_exec.AddControlData(sRes);
						m_exec.ExecuteEvent(uint.Parse(sDlgID), null, (int)Messages.APPLET_PDAOPTIMIZE, Int32.Parse(sCtrl), 0, 0);
						// The result bytes are read from the session after the event, so this must
						// follow ExecuteEvent.
						sRes = m_exec.MakeFrameCtrlData(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.m_btResult);
					}
				}
			}	
			PDAValue.Value = sRes;
		}

		private string ExecAjax()
		{
			//data in ajaxdata, format   104,1,data where "dialog,1=getctrl,data"
			string sDlgID, sCtrl, sRes = "", sAjaxData, sResult = "";
			int nComma;

			if (string.IsNullOrEmpty(this.Page.Request.Params["ajaxdata"])) return "";
 
			sAjaxData = this.Page.Request.Params["ajaxdata"];
			if ((nComma = sAjaxData.IndexOf(',')) != -1)
			{
				sDlgID = sAjaxData.Substring(0, nComma);
				sRes = sAjaxData.Substring(nComma+1);					//remove dialog
				if ((nComma = sRes.IndexOf(',')) != -1)
				{
					sCtrl = sRes.Substring(0, nComma);
					sRes = sRes.Substring(nComma+1);					//remove message
					if (sRes.Length > 0)
					{
						m_exec.AddControlData(sRes);
						m_exec.ExecuteEvent(uint.Parse(sDlgID), null, (int)Messages.APPLET_PDAOPTIMIZE, Int32.Parse(sCtrl), 0, 0);
						sResult = m_exec.MakeFrameCtrlData(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.m_btResult);
					}
				}
			}
			return sResult;
		}


		private bool ExecFrameCmd()
		{
			bool bFrameMsg = false;
			string sData;

			if (CmdArgs.Value.Length == 0) return false;

			sData = CmdArgs.Value.Substring(1);
			if (CmdArgs.Value.Substring(0, 1) == "F")
			{
				ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.APPLET_FRAMECMD, 0, Int32.Parse(sData));
				bFrameMsg = true;
			}
			CmdArgs.Value = "";
			return bFrameMsg;
		}

		private void ExecTimer()
		{
			// The client marks an elapsed timer with any non-empty value; it is cleared before the
			// dialog gets APPLET_TIMER.
			if (TimerElapsed.Value.Length == 0) return;
			TimerElapsed.Value = "";

			ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.APPLET_TIMER, 0, 0);
		}
		
		private void AddFrame(string sCmd)
		{
			// Builds a pipe-separated list: adding "a" to an empty field gives "a", then adding
			// "b" gives "a|b".
			if (Frames.Value.Length != 0) Frames.Value += "|";
			Frames.Value += sCmd;
		}
	
		void CheckQueryString( bool bStartup )
		{
			string sDlg = this.Page.Request.Params["dlg"];
			string sSize = this.Page.Request.Params["size"];
			string sAjax = this.Page.Request.Params["ajax"];
			string sPhone = this.Page.Request.Params["phone"];
			string sBroadCast = this.Page.Request.Params["br"];

            int nSessionId = Global.GetSessionIndex();

			//special case for the startup of the application to dynamically give it the user's screen resolution
			//called by DoLogin startup
			if (sSize != null && size.Value.Length == 0)
				size.Value = sSize;

			//STANDARD STARTUP
            if (sDlg != null && sDlg.Length > 0)
			{
				// "new" clears the dlg field so Page_Load treats the request as a fresh open.
				if (sDlg == "new") dlg.Value = "";
				if (sAjax != "")
				{
					//special case, don't pass all data, just data to make it work, reload with
					//Will reload dialog later as if opening app instead of dialog
					if (sAjax == "true")
					{
						dlg.Value = sDlg.Trim();
					}
				}
			}

            // Applies after the first request on non-phones, or on phones when "phone=true" is
            // sent.
            if ( (!bStartup && !Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) || (!bStartup && sPhone == "true" ) )
			{
				if (sDlg != null && sDlg.Length > 0 && sDlg != "new")
				{
                    int nFlags = 0;
					//broadcast from web page can send a message on startup, store it here
					if (sBroadCast != null)
					{
						// A broadcast marks the load with LOAD_BRSTARTUP; the text itself is kept
						// in m_sBroadCast for Page_Load to send after initialization.
						nFlags |= (int)Flags.LOAD_BRSTARTUP;
						m_sBroadCast = sBroadCast;
					}
					
					Global.m_cCommon[nSessionId].m_session.SetLoadParams( sDlg, "", nFlags );
				}
			}

			// PHONE STARTUP
            if (bStartup && Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
			{
				string sLogin = "";
				string sPasswd = "";
				string sStart = "";

				if (this.Page.Request.Params["LOGIN"] != null)
				{
					sLogin = this.Page.Request.Params["LOGIN"];
				}

				if (this.Page.Request.Params["PASSWD"] != null)
				{
					sPasswd = this.Page.Request.Params["PASSWD"];
				}

				if (this.Page.Request.Params["START"] != null)
				{
					sStart = this.Page.Request.Params["START"];
				}

				if (this.Page.Request.Params["phonewidth"] != null)
				{
					Global.m_cCommon[Global.GetSessionIndex()].m_session.m_nPhoneWidth = Int32.Parse(this.Page.Request.Params["phonewidth"]);
				}

				// Login, password and start value are joined with single spaces as the load
				// arguments; missing parameters become empty strings, e.g. "user  " when only
				// LOGIN is given.
				Global.m_cCommon[nSessionId].m_session.SetLoadParams("htlogin.d", sLogin + " " + sPasswd + " " + sStart, 0);
			}

			//Debug
			string sDbg = this.Page.Request.Params["debug"];
			if (sDbg != null && (sDbg == "1" || sDbg == "yes"))
			{
				StartRecord.Visible = true;
				StopRecord.Visible = true;
			}
		}


		void AddAppFrames()
		{
			AddFrame(Global.m_cCommon[Global.GetSessionIndex()].m_session.GetFrames());
		}

		void AddAppTimer()
		{
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal() > 0)
			{
				Timer.Value = "S," + Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal().ToString();
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetTimerVal(0);
			}
			
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal() < 0)
				Timer.Value = "";
		}

		void AddAppCmd()
		{
			Cmd.Value = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetCmd();
		}

		private int GetReplyCode()
		{
			int nReply = 0;
			int nBase = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.dwFlags & (int) DLGF.DLGF_BASE;
	
			if ((nBase ==(int)DLGF.DLGF_YESNO) || (nBase ==(int)DLGF.DLGF_YESNOCANCEL))
			{
				if (Alert.Value == "1") nReply = Exec.DF.YES;
				else nReply = Exec.DF.NO;
			}
		
			if (nBase==(int)DLGF.DLGF_TWOBUTTON)
			{
				if (Alert.Value == "1") nReply = Exec.DF.ONE;
				else nReply = Exec.DF.TWO;
			}

			if (nBase==(int)DLGF.DLGF_ONEBUTTON)
			{
				if (Alert.Value == "1") nReply = Exec.DF.OK;
				else nReply = Exec.DF.CANCEL;
			}


			return nReply;
		}
		
		private void SetMsg()
		{
			// Types above DLGF_NONE up to DLGF_TWOBUTTON get a "?" prefix and all others a "!"
			// prefix, which tells the client what kind of box to show.
			int nBase = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.dwFlags & (int)DLGF.DLGF_BASE;

			if (nBase > (int)DLGF.DLGF_NONE && nBase <= (int)DLGF.DLGF_TWOBUTTON)
				Alert.Value = "?" + Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.sMsg;
			else
				Alert.Value = "!" + Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.sMsg;
		}


		private void ContinueMsgBox()
		{

			// The reply must be read before Alert is cleared below.
			int nReply = GetReplyCode();

			Alert.Value = "";
			// The flag is cleared before continuing, so if the continued event raises another
			// message box, the flag is set again and detected just below.
			Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox = false;
			m_exec.ContinueEvent(m_dwDlgID, m_controls, nReply);

			//check if another msgbox - two in a row - after already restoring controls
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox)
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SaveControls(m_dwDlgID, m_controls, m_griddesc);
				SetMsg();
			}
			CtrlFocus.Value = m_exec.GetFocus();
		}


		private void AddBodyOnLoad(HtmlControl theBody)
		{
			if (m_exec.GetBodyOnload() != "")
			{
                int nSessionId = Global.GetSessionIndex();
                string sDevice = "pc"; 
				if (Global.m_cCommon[nSessionId].m_session.m_bSmallDevice)
					sDevice = "pda";
                theBody.Attributes.Add("onload", "InitialCheck('" + Global.m_cCommon[nSessionId].m_session.GetSessionTimeOut() + "','" + sDevice + "');" + m_exec.GetBodyOnload());
			}
			theBody.Attributes.Add("onresize", "Resize();");
		}


		//----------------- EXECUTE EVENT --- 
		//---------------------------------

		private bool ExecuteEvent(uint dwDlgID, FenmeroControl[] controls, int iMsg, int wp, int lp)
		{
			bool bBuild;

			// Once the page is marked invalid, only initialize messages reach the engine.
			if (m_bPageInvalid && iMsg != (int)Messages.APPLET_INITIALIZE) return false;

			//store list controls data in case moved
			m_exec.SetListControlSel(controls, List.Value);

			bBuild = m_exec.ExecuteEvent(dwDlgID, controls, iMsg, wp, lp, 0);

			//Restore list controls, as data will be lost if client-side reloaded
			if (iMsg == (int)Messages.APPLET_INITIALIZE && wp == 1) m_exec.SetListControlSel(controls, List.Value);
			
			// AddAppCmd replaces Cmd with the session command, so QUIT is appended to it with a
			// pipe separator when needed.
			AddAppCmd();

			if (m_exec.CodeQuit())
			{
				if (Cmd.Value.Length > 0)
				{
					Cmd.Value += "|";
				}
				Cmd.Value += "QUIT";
			}
			else
			{
				// Timer, frames, list selection, message box and focus are only updated when the
				// application has not quit.
				AddAppTimer();
				AddAppFrames();

				List.Value = m_exec.GetListControlSel();

				// A pending message box saves the current controls so the next request can rebuild
				// them, and puts the message into Alert instead of setting focus.
				if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox)
				{
					Global.m_cCommon[Global.GetSessionIndex()].m_session.SaveControls(m_dwDlgID, m_controls, m_griddesc);
					SetMsg();
				}
				else
				{
					CtrlFocus.Value = m_exec.GetFocus();

					if (m_exec.GetNewDlg() != null)
						NewDialog.Value = m_exec.GetSpecs();
				}

                //SEND THE APP NAME
                Page.ClientScript.RegisterStartupScript(GetType(), "Title", "<script>window.top.document.title = '" + m_exec.GetTitle() + "';</script>");

                if (m_exec.GetJScript() != "")
                    Page.ClientScript.RegisterStartupScript(GetType(), "Application", m_exec.GetJScript());
			}
			return bBuild;
		}

		private void CheckPageValidate(string sDlg, int nSessionIndex)
		{
			uint nDlg = (uint)Int32.Parse(sDlg);

			InvalidPage.Visible = false;
			
			if (this.PageHit.Value != "" && this.PageHit.Value != Global.m_cCommon[nSessionIndex].m_session.GetPageHit(nDlg).ToString())
			{
				InvalidPage.Visible = true;
				m_bPageInvalid = true;
			}
			else
			{
				m_bPageInvalid = false;
				this.PageHit.Value = Global.m_cCommon[nSessionIndex].m_session.IncPageHit(nDlg).ToString();
			}
		}

		public void ButtonX_Click(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, m_controls[i].nCtrlID, 1);
					return;
				}
			}
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
            this.StartRecord.Click += new System.EventHandler(this.StartRecord_Click);
            this.StopRecord.Click += new System.EventHandler(this.StopRecord_Click);
            this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

        public void ImageButton1_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, m_controls[i].nCtrlID, 1);
					return;
				}
			}
		}

		public void Tab_Click(object sender, System.EventArgs e)
		{
	
			LinkButton tab = (LinkButton) sender;
			
			int nCol, nSelected, i, nSub;
			TabControl tabc;

			nSub = tab.ID.IndexOf(',');
			if (nSub == -1) return;

			nCol = Int32.Parse(QUARARIX.Form.SplitText(tab.ID, 1, 2));
			nSelected = Int32.Parse(QUARARIX.Form.SplitText(tab.ID, 2, 2));
			for (i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].nCtrlID == nCol)
				{
					tabc = (TabControl)m_controls[i].control;
					tabc.SetCurSel(nSelected); //force a selection change on the server
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.WM_COMMAND, nCol, 0);
					return;
				}
			}
		}
		
		// allow clients to press on the image or on the link that is a callout for the image
		// a callout link or a child image of a callout link(not pretty)

		private void PictureClick(int nCtrlID)
		{
			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].nCtrlID == nCtrlID)
				{
					if ((m_controls[i].dwFlags1 & (int)CTLF.CTLF_LIVE) == (int)CTLF.CTLF_LIVE)
						((PictureControl)m_controls[i].control).SetCurState(-1);
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, m_controls[i].nCtrlID, 1);
					return;
				}
			}

		}

		public void PictureImageControl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			System.Web.UI.WebControls.ImageButton obj = (System.Web.UI.WebControls.ImageButton)sender;
			// The image ID is one character followed by the control ID.
			PictureClick(Int32.Parse(obj.ID.Substring(1)));
		}

		public void PictureControl_Click(object sender, System.EventArgs e)
		{
			
			LinkButton link = (LinkButton) sender;  
			string sSub = link.ID;
			while (!char.IsDigit(sSub[0]))	sSub = sSub.Substring(1);
			PictureClick(Int32.Parse(sSub));
		}


		public void ListControl_Click(object sender, System.EventArgs e)
		{
					
			LinkButton link = (LinkButton)sender;
			
			int nCtrlID, j, nSel, nPage, i;
			string sPart;
			ushort wW;

			if ((j = link.ID.IndexOf('_')) != -1)
			{
				nCtrlID = Int32.Parse(link.ID.Substring(1,j-1));
				nPage = 0;
				sPart = link.ID.Substring(j+1);
				if ((i = sPart.IndexOf('_')) >= 0)
				{
					nPage = Int32.Parse(sPart.Substring(i+1));
					nSel = Int32.Parse(sPart.Substring(0, i));
				}
				else nSel = Int32.Parse(sPart);
				
				for (j = 0; j < m_controls.Length; j++)
				{
					if (m_controls[j].nCtrlID == nCtrlID) break;
				}
				// An ID that matches no control is ignored.
				if (j == m_controls.Length) return;

                if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice && (link.ID.Substring(0, 1) == "P" || link.ID.Substring(0, 1) == "F" || link.ID.Substring(0, 1) == "N" || link.ID.Substring(0, 1) == "X" || link.ID.Substring(0, 1) == "Y"))
				{
					// For P, F and N the page number comes from the link's text rather than the
					// ID; X and Y use the number in the ID.
					if (link.ID.Substring(0, 1) != "X" && link.ID.Substring(0, 1) != "Y")
						nSel = Int32.Parse(link.Text);
					// The dialog is notified first and the page is set on the list control
					// afterwards.
					ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.WM_COMMAND, 0 ,0);
					((ListControl)(m_controls[j].control)).SetPage(nSel);//set a selection change on the server
				}
				if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
				{
					if (link.ID.Substring(0, 1) == "C")
					{
						// The event code comes from the list control and is packed with the
						// control ID into wp, and the control ID is also passed as lp.
						wW = ((ListControlMob)(m_controls[j].control)).WantEvent();
						((ListControlMob)(m_controls[j].control)).SetCurSelInternal(nSel);
						ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[j].nCtrlID, wW), m_controls[j].nCtrlID);
					}
				}
				else
				{
					if (link.ID.Substring(0, 1) == "C")
					{
						wW = ((ListControl)(m_controls[j].control)).WantEvent();
						((ListControl)(m_controls[j].control)).SetCurSelInternal(nSel);
						ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[j].nCtrlID, wW), m_controls[j].nCtrlID);
					}
				}
			}
		}

		public void ListControlImage_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			System.Web.UI.WebControls.ImageButton obj = (System.Web.UI.WebControls.ImageButton)sender;
			int nCtrlID, j, nPage;

			if ((j = obj.ID.IndexOf('_')) != -1)
			{
				nCtrlID = Int32.Parse(obj.ID.Substring(1,j-1));
				nPage = Int32.Parse(obj.ID.Substring(j+1));
				for (j = 0; j < m_controls.Length; j++)
				{
					if (m_controls[j].nCtrlID == nCtrlID) break;
				}
				if (j == m_controls.Length) return;
				ExecuteEvent(m_dwDlgID, m_controls, (int)Messages.WM_COMMAND, 0 ,0);
				((ListControl)(m_controls[j].control)).SetPage(nPage);//set a selection change on the server
			}
		}

		public void CheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, m_controls[i].nCtrlID, 1);
					return;
				}
			}
		}
	
		public void List_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[i].nCtrlID,1) , m_controls[i].nCtrlID);
					return;
				}
			}
		}


		public void SelectList_click(object sender, System.EventArgs e)
		{
			SelectList slist;

			LinkButton link = (LinkButton)sender;  
			int nCtrlID, j, nSel;

			if ((j = link.ID.IndexOf('_')) != -1)
			{
				nCtrlID = Int32.Parse(link.ID.Substring(0, j));
				nSel = Int32.Parse(link.ID.Substring(j+1));
				for (j = 0; j < m_controls.Length; j++)
				{
					if (m_controls[j].nCtrlID == nCtrlID)
					{
						slist = (SelectList)m_controls[j].control;
						slist.SetCurSel(nSel);//force a selection change on the server
						ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[j].nCtrlID, Generic.LBN_DBLCLK) , m_controls[j].nCtrlID);
						return;
					}
				}
			}
		}

		public void TextChanged(object sender, System.EventArgs e)
		{

			for (int i = 0; i < m_controls.Length; i++)
			{
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID, m_controls, (int) Messages.APPLET_COMMAND, Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[i].nCtrlID, Generic.EN_TEXTCHANGED) , m_controls[i].nCtrlID);					
					return;
				}
			}
		}

		//Debug record on and off
        private void StopRecord_Click(object sender, System.EventArgs e)
        {
            // A separate Exec is used and GetControls is called only to obtain the current dialog
            // ID; wp 0 turns recording off and StartRecord sends 1 to turn it on.
            Exec ex = new Exec();
            uint dlgid = 0;
            Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dlgid);
            ex.ExecuteEvent(dlgid, null, (int)Messages.APPLET_RECORD, 0, 0, 0);
        }

        private void StartRecord_Click(object sender, System.EventArgs e)
        {
            Exec ex = new Exec();
            uint dlgid = 0;
            Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dlgid);
            ex.ExecuteEvent(dlgid, null, (int)Messages.APPLET_RECORD, 1, 0, 0);
        }
    }
}
