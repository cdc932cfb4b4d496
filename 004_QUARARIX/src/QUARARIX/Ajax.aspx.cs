using System;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QUARARIX;
using Fenmero.Structs;

/// <summary>
/// Summary description for Ajax.
/// </summary>

namespace QUARARIX
{
	public class Ajax : System.Web.UI.Page
	{
		private Form	m_form;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;

		private FenmeroControl[] m_controls;
		private FenmeroGrid[] m_griddesc;
		private Exec		m_exec;

		protected System.Web.UI.HtmlControls.HtmlInputHidden Alert;
		protected System.Web.UI.HtmlControls.HtmlInputHidden CtrlFocus;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Lostgotfocus;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Frames;
		protected System.Web.UI.HtmlControls.HtmlInputHidden Cmd;
		protected System.Web.UI.HtmlControls.HtmlInputHidden dlg;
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
		protected System.Web.UI.HtmlControls.HtmlInputHidden mhp;
		protected System.Web.UI.WebControls.TextBox TextBox1;
		protected System.Web.UI.WebControls.Literal litStyle;
		protected System.Web.UI.HtmlControls.HtmlInputHidden size;
		protected System.Web.UI.HtmlControls.HtmlInputHidden PDAValue;
		protected System.Web.UI.HtmlControls.HtmlControl Body1;

		private bool m_bPageInvalid = false;
		private uint m_dwDlgID = 0;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			int nSessionIndex = Global.GetSessionIndex();

			SetCSS();

			bool bStartup = (Global.m_cCommon[nSessionIndex].m_session.m_nBootFlag == FenmeroSession.BOOT_NOTINIT);

			//Every time page is executed this is called to
			//ensure sessions start in the correct place
			if (!Global.m_cCommon[nSessionIndex].m_session.StartUp())
				Server.Transfer("syserr.aspx");

			bool bCreated=false;
			m_form = new Form();

			//Exec class makes the calls to the GSS (server engine)
			m_exec = new Exec();

			//if the server has just asked for a msgbox then 
			//this code deals with the situation where the page 
			//returns from the newly executed dialog
			if (Global.m_cCommon[nSessionIndex].m_session.m_bDoMsgBox)
			{
				m_controls = Global.m_cCommon[nSessionIndex].m_session.GetSavedControls(ref m_dwDlgID,ref m_griddesc);
				m_form.MakeForm(PlaceHolder1,m_dwDlgID,m_controls,m_griddesc);
				m_form.ModifyWindow(this.Body1,Global.m_cCommon[nSessionIndex].m_session.GetWindow());
				ContinueMsgBox();
			}
			else
			{
				Frames.Value = "";

				CheckQueryString(bStartup);

				if (bStartup)
					dlg.Value = string.Empty;

				// needed as changes will not be propergated if the server ends with state of maximized
				// as at the moment the server does passthrough on the rights to the screen
				if (size.Value != null)
				Global.m_cCommon[nSessionIndex].m_session.m_sSize = size.Value;

				// get the dialog specified via the query 
				if (dlg.Value.Length > 0)
				{
					Global.m_cCommon[nSessionIndex].m_session.SetLoadParams(dlg.Value,"",0x4000);
				}

				//this loads the controls
				if (!Global.m_cCommon[nSessionIndex].m_session.Load(ref bCreated))
					Server.Transfer("syserr.aspx");

			
				if (dlg.Value.Length == 0) // if no command line dlg then load form from registers
				{
					dlg.Value = Global.m_cCommon[nSessionIndex].m_session.GetCurForm(ref m_dwDlgID);
					mhp.Value = m_dwDlgID.ToString();
					bCreated = true;
				}
				else
					bCreated = false;
				

				m_controls = Global.m_cCommon[nSessionIndex].m_session.GetControls(ref m_dwDlgID);

				m_griddesc = Global.m_cCommon[nSessionIndex].m_session.GetGridDesc();

				m_form.ModifyWindow(this.Body1,Global.m_cCommon[nSessionIndex].m_session.GetWindow());

				//create form
				m_form.MakeForm(PlaceHolder1,m_dwDlgID,m_controls,m_griddesc);

				//always execute initdialog on cold dialog loading ((startup || new dialog)
				ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_INITIALIZE,bCreated ? 0 : 1 ,0);

				AddBodyOnLoad(Body1);

				//Optimizes PDA values
				ExecPDAOptimize();

				ExecFrameCmd();

				ExecTimer();
			}

			// no caching needed
			Response.AddHeader("Pragma","no-cache");
			Response.CacheControl = "no-cache";
			Response.Expires = -1;
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
		}

		/// <summary>
		/// To control the style for the Dialog i.e. big type, little type etc
		/// </summary>
		private void SetCSS()
		{
			int nIndex = Global.GetSessionIndex();
			if (Global.m_cCommon[nIndex].m_session.m_bSmallDevice)
				if (Global.m_cCommon[nIndex].m_session.m_bMSIE4)
					litStyle.Text = "<LINK href=\"css/menu4.css\" type=\"text/css\" rel=\"stylesheet\">";
				else
					litStyle.Text = "<LINK href=\"css/menu.css\" type=\"text/css\" rel=\"stylesheet\">";
			else
				litStyle.Text = "<LINK href=\"css/menupc.css\" type=\"text/css\" rel=\"stylesheet\">";
		}

		/// <summary>
		/// Executes if a Controlid|value pair arrive on page as param
		/// If so simulate a database query by changing the control to new value and recalculating.
		/// </summary>
		private void ExecPDAOptimize()
		{
			String sDlgId, sCtrlId, sValue="", sQueryRes = "";
			int nIndex;

			if (PDAValue.Value.Length == 0)
				return;

			// Assumes one control amd dlg as dialog has control and dlg for mapping purpose
			if ((nIndex = PDAValue.Value.IndexOf(','))!=-1) 
			{
				sDlgId = PDAValue.Value.Substring(0,nIndex);
				sValue = PDAValue.Value.Substring(nIndex+1);
				// next param ctrlID
				if ((nIndex = sValue.IndexOf(','))!=-1)
				{
					sCtrlId = sValue.Substring(0,nIndex);
					sValue = sValue.Substring(nIndex+1);
					if (sValue.Length > 0)
					{
						//null out any data in the frame before re-execution
						m_exec.AddControlData(sValue);
						// Execute just the dlg page load which should contain the var changes
						m_exec.ExecuteEvent(uint.Parse(sDlgId), null, (int)Messages.APPLET_PDAOPTIMIZE, int.Parse(sCtrlId), 0,0);
						// gte tour frame changes bcak into form
						sQueryRes = m_exec.MakeFrameCtrlData(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.m_btResult);
					}
				}
			}
		    PDAValue.Value = sQueryRes;
		}

		/// <summary>
		/// Executes a frame command, if there is one, and resets the variable to handle new frame commands
		/// </summary>
		private bool ExecFrameCmd()
		{
			String sCtrlID;
			bool bFrame = false;
			if (CmdArgs.Value.Length == 0)
				return false;
			
			// split the cmd line
			sCtrlID = CmdArgs.Value.Substring(1);
	

			if (CmdArgs.Value.Substring(0,1) == "F")
			{
				//Simulate a timer event
				ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_FRAMECMD,0,int.Parse(sCtrlID));
				bFrame = true;
			}

			// reset so no more frame commands
			CmdArgs.Value = "";

			return bFrame;
		}

		/// <summary>
		/// Executes a timer, if there is one, and resets the variable to handle new timer commands
		/// </summary>
		private void ExecTimer()
		{
			if (TimerElapsed.Value.Length == 0)
				return;

			TimerElapsed.Value = "";

			//Execute the timer
			ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_TIMER,0,0);

		}

		/// <summary>
		/// Appends a frame command to the list sent to the client
		/// </summary>
		private void AddFrame(String sCmd)
		{
			if (Frames.Value.Length != 0)
				Frames.Value += "|";

			Frames.Value += sCmd;
		}

		/// <summary>
		/// Encapsulates probably redundant code relating to handling additonal specifications
		/// on the query string from the original request.
		/// </summary> 
		private void CheckQueryString(bool bStartup)
		{
			// get the dialog specified via the query 
			String sDialog = this.Page.Request.Params["dlg"];

			// get the screen size is sent, i.e. used to bring up pages
			// like login minimized.
			String sSize = this.Page.Request.Params["size"];

			int nIndex = Global.GetSessionIndex();

			if ((sSize!=null) && (size.Value.Length == 0))
				size.Value = sSize;

			// dlg = 'new' means brand new dialog
			if (sDialog != null && sDialog.Length != 0 && sDialog == "new")
				dlg.Value = "";

			if (!bStartup && (sDialog != "new"))
				Global.m_cCommon[nIndex].m_session.SetLoadParams(sDialog,"",0);

			// turn on debugging buttons
			String d = this.Page.Request.Params["debug"];
			if (d != null)
			{
				if (d == "1" || d == "yes")
				{
					StartRecord.Visible = true;
					StopRecord.Visible = true;						
				}					
			}
		}

		/// <summary>
		/// 'Frames' are asychronous client side auto refreshing dialogs
		/// </summary> 
		private void AddAppFrames()
		{
			AddFrame(Global.m_cCommon[Global.GetSessionIndex()].m_session.GetFrames());
		}

		/// <summary>
		/// Puts the periodic timer on the page
		/// </summary> 
		private void AddAppTimer()
		{
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal() > 0)
			{
				Timer.Value = String.Format("S,{0}",Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal().ToString());
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetTimerVal(0);
			}

			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.GetTimerVal() < 0) // timer killed
				Timer.Value = "";
		}

		/// <summary>
		/// Specifies to the client something to do with the page (where to go, what to ask user etc)
		/// </summary> 
		private void AddAppCmd()
		{
			Cmd.Value = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetCmd();
		}

		/// <summary>
		/// The client alert reply code
		/// </summary> 
		private int GetReplyCode()
		{
			int nReply=0;

			int type = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.dwFlags & (int)DLGF.DLGF_BASE;

			if (type == 3 || type == 4) // yes no-cancel
				if (Alert.Value == "1")
					nReply = 6; // yes
				else
				nReply = 7; // no
			
			if (type == 5) // has OK, no cancel
				if (Alert.Value == "1")
					nReply = 4; // abort (!!!!)
				else
				nReply = 2; // cancel

			if (type == 1) // OK,cancel
				if (Alert.Value == "1")
					nReply = 1; // ok
				else
				nReply = 2; // cancel

			return nReply;
		}

		/// <summary>
		/// Sends message to client to alert user.
		/// </summary>
		private void SetMsg()
		{
			int type = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.dwFlags & (int)DLGF.DLGF_BASE;
			// ? dialog  letting user reply to alert 
			if (type > 0 && type < 6)
				Alert.Value = "?" + Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.sMsg;
			else 
				Alert.Value = "!" + Global.m_cCommon[Global.GetSessionIndex()].m_session.m_msg.sMsg;
		}

		/// <summary>
		/// Pops the saved dialog from CGSS after a message box
		/// </summary>
		private void ContinueMsgBox()
		{
			int nReply = GetReplyCode();
			Alert.Value = "";
			Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox = false;
			// resends original code with the user response appended
			m_exec.ContinueEvent(m_dwDlgID,m_controls,nReply);
			// as faras QUARARIX is concerned we now asynch msg (we're mupitasking)
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox)
			{
				// if you are in msgbox we were at calling function.
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SaveControls(m_dwDlgID,m_controls,m_griddesc);
				SetMsg();
			}
			CtrlFocus.Value = m_exec.GetFocus();
		}

		/// <summary>
		/// body onload - overrides any other listed - QUARARIX hasn't any and Ajax needs it
		/// </summary> 
		private void AddBodyOnLoad(HtmlControl theBody)
		{
			if (m_exec.GetBodyOnload()!="")
			{
				int nIndex = Global.GetSessionIndex();
				string sCss = "pc";
				if (Global.m_cCommon[nIndex].m_session.m_bSmallDevice)
					sCss = "pda";
				theBody.Attributes.Add("onload","InitialCheck('" + Global.m_cCommon[nIndex].m_session.GetSessionTimeOut() + "','" + sCss + "');" + m_exec.GetBodyOnload());
			}

			// standard and we need to disable all controls while the resizing.
			theBody.Attributes.Add("onresize","Resize();");
		}

		/// <summary>
		/// All real work is done here!.  This does all communication with CGSS and the server
		/// </summary> 
		private bool ExecuteEvent(uint dwDlgID, FenmeroControl[] controls, int iMsg, int wp, int lp)
		{
			if (m_bPageInvalid && iMsg != (int)Messages.APPLET_INITIALIZE)
				return false;

			// sets the selected controlectA value in case executions change it to something else
			m_exec.SetListControlSel(controls, List.Value);

			bool bRet = m_exec.ExecuteEvent(dwDlgID,controls,iMsg,wp,lp, 0 );

			// reset up so first item selected in a list box returned.
			if (iMsg == (int)Messages.APPLET_INITIALIZE && wp == 1)
				m_exec.SetListControlSel(controls, List.Value);



			// something to tell client to do application wise.
			AddAppCmd();

			if (m_exec.CodeQuit()) // we're really finished now
			{
				if (Cmd.Value.Length > 0)
					Cmd.Value += "|"; // some insurance as to will nexr cmd get through
				Cmd.Value += "QUIT";
			}
			else
			{
				// timer for app
				AddAppTimer();

				// tour auto checking frames
				AddAppFrames();

				// sets the last control had selected in case of another 
				// page transmission
				List.Value = m_exec.GetListControlSel();		

				
				if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bDoMsgBox)
				{
					// if you are in msgbox we were at calling function.
					Global.m_cCommon[Global.GetSessionIndex()].m_session.SaveControls(m_dwDlgID,m_controls,m_griddesc);
					SetMsg();
				}
				else  
				{
					CtrlFocus.Value = m_exec.GetFocus(); 
					// spawn new dialog?
					if (m_exec.GetNewDlg() != null)
						NewDialog.Value = m_exec.GetSpecs();
				}

				RegisterStartupScript("Title", @"<script>window.top.document.title = '" + JScriptString(m_exec.GetTitle()) + "';</script>");

				if (m_exec.GetJScript() != "")
					RegisterStartupScript("Application", m_exec.GetJScript());
			}

			return bRet;
		}

		/// <summary>
		/// Escapes text for use inside a single quoted script string literal
		/// </summary>
		private static string JScriptString(string s)
		{
			if (s == null)
				return string.Empty;

			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&'
					|| c < 0x20 || c == '\u2028' || c == '\u2029')
					sb.AppendFormat("\\u{0:x4}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}


		void CheckPageValidate(String sDlg, int nSessionIndex)
		{
			uint dwDlgID = (uint)int.Parse(sDlg);

			// Start counter and ok to proceed.
			InvalidPage.Visible = false;
			if (PageHit.Value != "")
			{
				if (PageHit.Value != Global.m_cCommon[nSessionIndex].m_session.GetPageHit(dwDlgID).ToString())
				{
					InvalidPage.Visible = true;
					m_bPageInvalid = true;
					return;
				}
			}
			// page has been validated thus let code execute
			m_bPageInvalid=false;
			PageHit.Value = Global.m_cCommon[nSessionIndex].m_session.IncPageHit(dwDlgID).ToString();
		}


		public void ButtonX_Click(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length;i++)
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,m_controls[i].nCtrlID,1);
					break;
				}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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
			for (int i = 0; i < m_controls.Length;i++)
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,m_controls[i].nCtrlID,1);
					break;
				}

		}

		public void Tab_Click(object sender, System.EventArgs e)
		{
            LinkButton lb = (LinkButton)sender;
			int nTabCtrlID,nIndex;
			int nLoc = lb.ID.IndexOf(',');
			if (nLoc == -1) 
				return;

			nTabCtrlID = int.Parse(QUARARIX.Form.SplitText(lb.ID,1,2));
			nIndex = int.Parse(QUARARIX.Form.SplitText(lb.ID,2,2));
	
			for (int i=0;i<m_controls.Length;i++)
				if (m_controls[i].nCtrlID == nTabCtrlID)
				{
					TabControl tc = (TabControl)m_controls[i].control;
					tc.SetCurSel(nIndex);
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.WM_COMMAND,nTabCtrlID,0);
					break;
				}

		}

		private void PictureClick(int nCtrlID)
		{
			// see win client for details of reasoning here.
			for (int i=0;i<m_controls.Length;i++)
				if (m_controls[i].nCtrlID == nCtrlID)
				{
					if ((m_controls[i].dwFlags1 & (int)CTLF.CTLF_LIVE) == (int)CTLF.CTLF_LIVE)
						((PictureControl)m_controls[i].control).SetCurState(-1);

					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,m_controls[i].nCtrlID,1);
					break;
				}
		}
		public void PictureImageControl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			ImageButton ib = (ImageButton)sender;

			PictureClick(int.Parse(ib.ID.Substring(1)));
		}

		public void PictureControl_Click(object sender, System.EventArgs e)
		{
            LinkButton lb = (LinkButton)sender;

			PictureClick(int.Parse(lb.ID.Substring(1)));
		}

		public void ListControl_Click(object sender, System.EventArgs e)
		{
            LinkButton lb = (LinkButton)sender;
			int nLoc;

			// lb -> <lb>,<cellid>_<row>
			if ((nLoc = lb.ID.IndexOf('_')) != -1)
			{
				int nGridCtrlID,nCurRow,nIndex=0;
				int i=0;
				// extract grid control id
				nGridCtrlID = int.Parse(lb.ID.Substring(1,nLoc - 1));
				string sSub = lb.ID.Substring(nLoc + 1);
				if ((nLoc = sSub.IndexOf('_')) >= 0)
				{
					nIndex = int.Parse(sSub.Substring(nLoc + 1));
					nCurRow = int.Parse(sSub.Substring(0,nLoc));
				}
				else
					nCurRow = int.Parse(sSub);

				// search to see if the grid is in this control set!!
				// such messy code appears frequently. sucks i know.
				for (i=0;i<m_controls.Length;i++)
					if (m_controls[i].nCtrlID == nGridCtrlID)
						break;

				if (i == m_controls.Length)
					return;// not found

				if (lb.ID.Substring(0,1) == "P"
					||lb.ID.Substring(0,1) == "F" 
					||lb.ID.Substring(0,1) == "N"
					||lb.ID.Substring(0,1) == "X"
					||lb.ID.Substring(0,1) == "Y")
				{
					if (lb.ID.Substring(0,1) != "X" && lb.ID.Substring(0,1) != "Y")						
						nCurRow = int.Parse(lb.Text);

					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.WM_COMMAND,0,0);

					((ListControl)m_controls[i].control).SetPage(nCurRow);
				}

				if (lb.ID.Substring(0,1) == "C")
				{
					// emulate select changes of value
					ushort code = ((ListControl)m_controls[i].control).WantEvent();
					((ListControl)m_controls[i].control).SetCurSelInternal(nCurRow);
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[i].nCtrlID,code),m_controls[i].nCtrlID);
				}
			}
		
		}

		public void ListControlImage_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			ImageButton lb = (ImageButton)sender;
			int nLoc;

			// lb -> <lb>,index_<cellid>
			if ((nLoc = lb.ID.IndexOf('_')) != -1)
			{
				int nGridCtrlID = int.Parse(lb.ID.Substring(1,nLoc - 1));
				int nRow = int.Parse(lb.ID.Substring(nLoc + 1));

				// search to see if the grid is in this control set!!
				// such messy code appears frequently. sucks i know.
				nLoc = 0;
				for (;nLoc<m_controls.Length;nLoc++)
					if (m_controls[nLoc].nCtrlID == nGridCtrlID)
						break;

				if (nLoc == m_controls.Length)
					return;// not found

				ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.WM_COMMAND,0,0);
				((ListControl)m_controls[nLoc].control).SetPage(nRow);
			}

		}

		public void CheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length;i++)
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,m_controls[i].nCtrlID,1);
					break;
				}

		}

		public void List_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length;i++)
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[i].nCtrlID,1),m_controls[i].nCtrlID);
					break;
				}

		}

		public void SelectList_click(object sender, System.EventArgs e)
		{
			SelectList sl;
			LinkButton lb = (LinkButton)sender;
			int nLoc;

			// ctrlid_row
			if ((nLoc = lb.ID.IndexOf('_')) != -1)
			{
				int nCtrlID = int.Parse(lb.ID.Substring(0,nLoc));
				int nRow = int.Parse(lb.ID.Substring(nLoc + 1));

				// search to see if the grid is in this control set!!
				// such messy code appears frequently. sucks i know.
				nLoc=0;
				for (;nLoc<m_controls.Length;nLoc++)
					if (m_controls[nLoc].nCtrlID == nCtrlID)
					{
						sl = (SelectList)m_controls[nLoc].control;
						sl.SetCurSel(nRow);
						ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[nLoc].nCtrlID,Generic.LBN_DBLCLK),m_controls[nLoc].nCtrlID);
						break;
					}
			}
		}

		public void TextChanged(object sender, System.EventArgs e)
		{
			for (int i = 0; i < m_controls.Length;i++)
				if (m_controls[i].control == sender)
				{
					ExecuteEvent(m_dwDlgID,m_controls,(int)Messages.APPLET_COMMAND,Fenmero.MemOp.PackStruct.MAKELONG((ushort)m_controls[i].nCtrlID,Generic.EN_TEXTCHANGED),m_controls[i].nCtrlID);
					break;
				}
		}
	

		private void StopRecord_Click(object sender, System.EventArgs e)
		{
			Exec exec = new Exec();
			uint dwID=0;

			Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dwID);
			exec.ExecuteEvent(dwID,null,(int)Messages.APPLET_RECORD,0,0,0);
		}

		private void StartRecord_Click(object sender, System.EventArgs e)
		{
			Exec exec = new Exec();

			uint dwID=0;

			Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dwID);
			exec.ExecuteEvent(dwID,null,(int)Messages.APPLET_RECORD,1,0,0);
		}
	}
}
