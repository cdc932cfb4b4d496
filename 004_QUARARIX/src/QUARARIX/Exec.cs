/*
 * Moves a dialog's state between the ASP.NET page controls and the session's event channel.
 * ExecuteEvent is the main entry point: it reads what the user changed through CompareState, packs
 * that into a packet together with m_btTextBlock, and sends it with the session's Event call.
 * ParseEventResults then applies the reply through SetControlData, ModifyListControl, LoadPage and
 * GetCtrlFocus. All the helpers work on the m_controls array, which ExecuteEvent, ContinueEvent or
 * SetListControlSel must set before any lookup by control ID. The page reads the results
 * afterwards through the getters for title, script, focus, new dialog and window specs.
 */
using System;
using Fenmero.MemOp;
using Fenmero.Structs;

namespace QUARARIX
{

	/// <summary>
	/// Summary description for Exec.
	/// </summary>
	public partial class Exec
	{

		/// <summary>
		/// Controls of the current dialog, replaced on each ExecuteEvent, ContinueEvent and
		/// SetListControlSel call; FindCtrlID and every slot index refer to this array.
		/// </summary>
		private FenmeroControl[] m_controls;
		/// <summary>
		/// Zero-separated texts that go out with the next event packet; controls point into it
		/// through nTextOffset values returned by AddControlData.
		/// </summary>
		private byte[] m_btTextBlock;
		private uint m_dwDlgID;
		/// <summary>
		/// ID of the page control that should get focus, taken from the reply's current control; it
		/// stays null until a reply has been parsed with controls present.
		/// </summary>
		private string m_sFocusID;
		/// <summary>
		/// Set to "new" only when a load reply asks not to redirect, so the page opens the dialog
		/// itself.
		/// </summary>
		private string m_sNewDlg;
		/// <summary>
		/// True while handling a KR_EC_LOADED event with wp equal to 1; SetItemState then leaves
		/// grid selections untouched.
		/// </summary>
		private bool m_bReloadMsg;
		private bool m_bQuit;
		/// <summary>
		/// Set by ExtractJScriptFile when the dialog script defines a BodyOnLoad function, so
		/// GetBodyOnload can emit the call.
		/// </summary>
		private bool m_bBodyOnLoad;
		//************************************
		private string m_sScript;
		private string m_sTitle;
		private string m_sSpecs;

		/// <summary>
		/// m_nOffset is where the next text goes in m_btTextBlock, and m_nTextLen is that block's
		/// allocated length; AddControlData keeps both in step.
		/// </summary>
		private int m_nOffset = 0;
		private int m_nTextLen = 0;


		/// <summary>
		/// m_sSpecs, m_sFocusID and m_sNewDlg are left null here, so their getters return null
		/// until a reply sets them.
		/// </summary>
		public Exec()
		{
			m_btTextBlock = null;
			m_sScript = m_sTitle = "";
			m_bQuit = m_bBodyOnLoad = false;
		}

		//***********************************************************

		public string GetJScript()
		{
			return m_sScript;

		}
		/// <summary>
		/// Returns the call text only when the last parsed dialog script contained a "function
		/// BodyOnLoad()" definition; otherwise it returns an empty string.
		/// </summary>
		public string GetBodyOnload()
		{
			if (m_bBodyOnLoad)
				return "BodyOnLoad();";
			else
				return "";
		}
		public string GetTitle()
		{
			return m_sTitle;
		}

		//***********************************************************
		private bool CompareState(bool bFlag)
		{
			// Resets every control to unmodified with no text before comparing, so a text offset
			// from an earlier event is never resent; when bFlag is false, the controls go out
			// unmodified.
			InitControlData();
			if (bFlag) {
				CompareControlStates();
				CompareControlData();
			}
			return true;
		}

		//*********************************
		public int AddControlData(string sText)
		{
			// Appends sText plus one zero byte to m_btTextBlock by reallocating the whole block,
			// and returns the offset where the text starts. For example, "ab" into an empty block
			// gives length 3 and returns 0; "xyz" next gives length 7, copies the 3 old bytes and
			// returns 3.
			byte[] btNew;
			int nRet = m_nOffset;

			// The extra byte is the terminator; the new array is zero-filled, so it needs no
			// explicit write.
			m_nTextLen += sText.Length + 1;
			btNew = new byte[m_nTextLen];
			// With an offset of 0 there is no earlier text to keep, so a null m_btTextBlock from
			// the constructor is never read.
			if (m_nOffset != 0) {
				PackStruct.MemCopy(m_btTextBlock, 0, btNew, 0, m_nOffset);
			}
			// Copies sText.Length bytes of the converted text at the current offset, which leaves
			// the last byte of the grown block as the zero terminator.
			PackStruct.MemCopy(CvtAnsiToString.Cvt(sText.ToCharArray()), 0, btNew, m_nOffset, sText.Length);
			m_nOffset = m_nTextLen;
			m_btTextBlock = btNew;
			return nRet;
		}

		//*********************************
		private void InitControlData()
		{
			int j;

			// Throws if m_controls is null; ExecuteEvent only reaches this path when controls is
			// non-null.
			for (j= 0; j<m_controls.Length; j++) {
				m_controls[j].bModified = false;
				m_controls[j].nTextOffset = -1;
			}
		}

		private string MakeUploadFile(string sDir, System.Web.UI.HtmlControls.HtmlInputFile ufile)
		{
			int slashPos;
			string savePath = "";

			// Keeps only the file name after the last slash or backslash of the client-supplied
			// name, so a full client path such as "C:\a\b.txt" becomes "b.txt".
			slashPos = ufile.PostedFile.FileName.LastIndexOfAny(new char[] {'\\', '/'});
			string filePath = System.Web.HttpContext.Current.Server.MapPath(null);
			// The result is the directory from MapPath(null), a backslash, sDir and the file name;
			// CompareControlData passes "doc\\", so the file lands in a doc subfolder, and the
			// full server path is returned as the control's new text.
			filePath = filePath + @"\" + sDir;
			if (slashPos != -1) {
				savePath = filePath +
					ufile.PostedFile.FileName.Substring(slashPos + 1);
			}
			else {
				savePath = filePath + ufile.PostedFile.FileName;
			}
			ufile.PostedFile.SaveAs(savePath);
			return savePath;
		}

		private void HandleIntype(FenmeroControl c, short intype)
		{
			System.Web.UI.WebControls.TextBox tb = (System.Web.UI.WebControls.TextBox)c.control;
			int maxLen;

			// intype is a bit set: one flag adds a client-side numeric key filter, masked bits
			// give a maximum length, and another flag switches the CSS class to editupper.
			if ((intype & Fenmero.Utils.Constants.INTYPE_NUMERIC) == Fenmero.Utils.Constants.INTYPE_NUMERIC)
				tb.Attributes.Add("onkeyup", "javascript:return OnlyNumeric(this)");
			// The length field sits above the low four bits. For example, if the masked value is
			// 0xA0, shifting right by 4 gives 10, and the textbox is then limited to 10
			// characters; a value of 0 leaves MaxLength as it was.
			maxLen = (intype & (Fenmero.Utils.Constants.INTYPE_NUMLENMASK)) >> 4;
			if ((intype & Fenmero.Utils.Constants.INTYPE_UPPERCASE) == Fenmero.Utils.Constants.INTYPE_UPPERCASE)
				tb.CssClass="editupper";
			if (maxLen > 0)
				tb.MaxLength = maxLen;

		}


		//************************************************
		private bool CompareControlData()
		{
			int j;
			string sText;
			DatePick datePick;
			System.Web.UI.HtmlControls.HtmlInputFile inFile;
			System.Web.UI.WebControls.TextBox textbox;

			// Finds controls whose text changed since the last reply and appends their new text to
			// m_btTextBlock, so the packet carries only modified texts; list and check states are
			// handled in CompareControlStates instead.
			for (j = 0; j<m_controls.Length; j++) {
				switch (m_controls[j].nType) {
					case KrCtlType.KR_GRID: {
						// Grids are rendered as ListControl or, on phone devices, ListControlMob,
						// and the session flag decides which cast applies; the same test recurs
						// wherever grids are touched.
						if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
							ListControl lc = (ListControl)m_controls[j].control;
							sText = lc.SyncData();
						}
						else {
							ListControlMob lc = (ListControlMob)m_controls[j].control;
							sText = lc.SyncData();
						}
						// SyncData returning null means the grid has nothing to send, so the
						// control stays unmodified.
						if (sText != null) {
							m_controls[j].bModified = true;
							m_controls[j].sText = sText;
							m_controls[j].nTextOffset = AddControlData(sText);
						}
						break;
					}
					case KrCtlType.KR_DATEPICK: {
						datePick = (DatePick)m_controls[j].control;
						// The stored sText is the last value the server sent, so a difference
						// means the user picked a new date; the new value is also saved as a
						// cookie when the control is flagged for it.
						if (datePick.Date != m_controls[j].sText) {
							m_controls[j].bModified = true;
							m_controls[j].sText = datePick.Date;
							m_controls[j].nTextOffset = AddControlData(datePick.Date);
							SaveCookie(m_controls[j]);
						}
						break;
					}
					case KrCtlType.KR_CHECKBOX: {
						// Checkbox text is never sent from here; only the cookie is refreshed, and
						// the checked state goes out through CompareControlStates.
						SaveCookie(m_controls[j]);
						break;
					}
					case KrCtlType.KR_EDITM:
					case KrCtlType.KR_EDIT: {
						// File inputs count as changed when a file was posted under a name that
						// differs from the stored text; the upload is saved first, and the server
						// path, not the client name, is sent.
						if ((m_controls[j].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) == Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) {
							inFile = (System.Web.UI.HtmlControls.HtmlInputFile)m_controls[j].control;
							if (inFile.PostedFile != null && 
								(inFile.PostedFile.FileName != m_controls[j].sText)) {
								m_controls[j].bModified = true;
								m_controls[j].sText = MakeUploadFile("doc\\", inFile);
								m_controls[j].nTextOffset = AddControlData(m_controls[j].sText);
							}
						}
						else {
							textbox = (System.Web.UI.WebControls.TextBox)m_controls[j].control;
							// A hidden edit is resent even when its text is unchanged, so the
							// server always gets the value of controls the user cannot see.
							if ((textbox.Text != m_controls[j].sText)
								|| (m_controls[j].bVisible == false)) {		
								m_controls[j].bModified = true;
								m_controls[j].sText = textbox.Text;
								m_controls[j].nTextOffset = AddControlData(textbox.Text);
								SaveCookie(m_controls[j]);
							}
						}

						break;
					}
				}
			}
			return true;
		}

		private static string MakeCookieID(FenmeroControl c)
		{
			string sDlgFile, cKey;
			uint dummy=0;
			// Builds the cookie key from the current form name up to its first dot plus the
			// control ID; for example, form "order.dlg" and control 12 give "order12". A form name
			// without a dot is used whole.
			sDlgFile = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetCurForm(ref dummy);
			int dotPos = sDlgFile.IndexOf('.');
			if (dotPos != -1)
				sDlgFile = sDlgFile.Substring(0, dotPos);
			cKey = sDlgFile+c.nCtrlID.ToString();
			return cKey;
		}

		private void SaveCookie(FenmeroControl c)
		{
			string cKey;
			System.Web.UI.WebControls.TextBox textbox;
			System.Web.HttpCookie cookie;

			// Cookies are written only for controls with the EXTFLAG1_SAVE_COOKIE flag; each one
			// expires 30 days after the current time.
			if ((c.dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE) == Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE) {
				cKey = MakeCookieID(c);
				if (cKey.Length > 0) {
					if (c.nType == KrCtlType.KR_CHECKBOX) {
						System.Web.UI.WebControls.CheckBox cb = (System.Web.UI.WebControls.CheckBox)c.control;

						cookie = new System.Web.HttpCookie(cKey);
						// Checkboxes store "Y" or "N"; GetCookie treats anything other than "Y" as
						// unchecked.
						cookie.Value = cb.Checked ? "Y" : "N";
						cookie.Expires = System.DateTime.Now.AddDays(30);
						System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
						if ((c.nCtrlID == 10020) || (c.nCtrlID == 10021)) { // Login & password
							// look for remember me
							int iChk;
							// Looks for the partner control: for checkbox 10020 the control 10001,
							// and for 10021 the control 10002. If none is found, the loop ends
							// with iChk equal to the array length and nothing more is written.
							for(iChk=0; iChk<m_controls.Length; iChk++) {
								if (((c.nCtrlID == 10020) && (m_controls[iChk].nCtrlID == 10001)) ||
									((c.nCtrlID == 10021) && (m_controls[iChk].nCtrlID == 10002)))
									break;
							}
							if (iChk < m_controls.Length) {
								// found another login or pwd so use it
								cKey = MakeCookieID(m_controls[iChk]);
								cookie = new System.Web.HttpCookie(cKey);
								textbox = (System.Web.UI.WebControls.TextBox)m_controls[iChk].control;
								// An unchecked box writes an empty value, which overwrites any
								// earlier stored text under the partner's key instead of deleting
								// the cookie; the partner cookie is HttpOnly and is marked Secure
								// only on secure requests.
								if (cb.Checked)
									cookie.Value = textbox.Text;
								else
									cookie.Value = "";
								cookie.Expires = System.DateTime.Now.AddDays(30);
								cookie.HttpOnly = true;
								cookie.Secure = System.Web.HttpContext.Current.Request.IsSecureConnection;
								System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
							}
						}
					}
					else {
						// cookie for textbox
						textbox = (System.Web.UI.WebControls.TextBox)c.control;
						// Every non-checkbox control that reaches this branch is cast to TextBox,
						// including date pickers called from CompareControlData.
						cookie = new System.Web.HttpCookie(cKey);
						cookie.Value = textbox.Text;
						cookie.Expires = System.DateTime.Now.AddDays(30);
						System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
					}
				}
			}
		}

		//****
		public static void GetCookie(FenmeroControl c) 
		{
			// Restores a control from its cookie. IDs 10001 and 10002 are always looked up, even
			// without the save flag, because SaveCookie writes their values under the keys of
			// their partner checkboxes.
			if ((c.nCtrlID == 10001) || (c.nCtrlID == 10002) ||  // username and password
				((c.dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE) == Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE)) {
				string cKey; 
				System.Web.UI.WebControls.TextBox textbox;

				cKey = MakeCookieID(c);
				if (cKey.Length > 0) {
					if (System.Web.HttpContext.Current.Request.Cookies[cKey] != null) {
						string sRaw;
						string sText;

						sRaw = System.Web.HttpContext.Current.Request.Cookies[cKey].Value;
						// The raw cookie value is HTML-encoded before it is assigned to any
						// control, so characters such as < reach the textbox as entities.
						sText = System.Web.HttpContext.Current.Server.HtmlEncode(sRaw);
						if (c.nType == KrCtlType.KR_DATEPICK) {
							((DatePick)c.control).Date = sText;
						}
						else if (c.nType == KrCtlType.KR_CHECKBOX) {
							((System.Web.UI.WebControls.CheckBox)c.control).Checked = (sText == "Y");
						}
						else {
							// edit control
							textbox = (System.Web.UI.WebControls.TextBox)c.control;
							textbox.Text = sText;
						}
					}
				}
			}
		}

		//************************************************
		private bool CompareControlStates()
		{
			int j;

			// Records the selection or check state of each control in dwStateHigh, with
			// ST_GROUP_FOCUS in dwStateLow, and marks it modified. Lists and combos count only
			// when something is selected, checkboxes and radio buttons always count, and
			// tabstrips, pictures and grids count only when their value differs from the stored
			// one.
			for (j = 0; j<m_controls.Length; j++) {
				switch (m_controls[j].nType) {
					case KrCtlType.KR_LIST: {
						if ((m_controls[j].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
							SelectList lb = (SelectList)m_controls[j].control;
							// -1 means no selection, in which case the control is not marked
							// modified and its earlier state is not sent.
							if (lb.GetCurSel() != -1) {
								m_controls[j].dwStateHigh = (short)lb.GetCurSel();
								m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
								m_controls[j].bModified = true;
							}
						}
						else {
							System.Web.UI.WebControls.ListBox listbox = (System.Web.UI.WebControls.ListBox)m_controls[j].control;
							if (listbox.SelectedIndex != -1) {
								m_controls[j].dwStateHigh = (short)listbox.SelectedIndex;
								m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
								m_controls[j].bModified = true;
							}
						}
						break;
					}
						// both combo boxes and drop down list have the same code
					case KrCtlType.KR_COMBO:
					case KrCtlType.KR_COMBO_EDIT: {
						System.Web.UI.WebControls.DropDownList combobox = (System.Web.UI.WebControls.DropDownList)m_controls[j].control;
						if (combobox.SelectedIndex != -1) {
							if ((m_controls[j].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_DDLIST) == Fenmero.Utils.Constants.EXTFLAG1_DDLIST)
								m_controls[j].dwStateHigh = (short)combobox.SelectedIndex;
							else
								m_controls[j].dwStateHigh = (short)combobox.SelectedIndex;
							m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
							m_controls[j].bModified = true;
						}
						break;
					}
					case KrCtlType.KR_CHECKBOX: {
						System.Web.UI.WebControls.CheckBox checkbox = (System.Web.UI.WebControls.CheckBox)m_controls[j].control;
						// Checkboxes and radio buttons are sent on every event, as 1 for checked
						// and 0 for unchecked.
						if (checkbox.Checked) m_controls[j].dwStateHigh = 1;
						else m_controls[j].dwStateHigh = 0;
						m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
						m_controls[j].bModified = true;
						break;
					}
					case KrCtlType.KR_RADIOBUTTON: {
						System.Web.UI.WebControls.RadioButton radiobutton = (System.Web.UI.WebControls.RadioButton)m_controls[j].control;
						if (radiobutton.Checked) m_controls[j].dwStateHigh = 1;
						else m_controls[j].dwStateHigh = 0;
						m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
						m_controls[j].bModified = true;
						break;
					}
					case KrCtlType.KR_TABSTRIP: {
						TabControl tabstrip = (TabControl)m_controls[j].control;
						// Comparing with the stored dwStateHigh means only a tab switch made in
						// the browser marks the strip modified.
						if (tabstrip.GetCurSel() != m_controls[j].dwStateHigh) 
						{
							m_controls[j].dwStateHigh = (short)tabstrip.GetCurSel();
							m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
							m_controls[j].bModified = true;
						}
						break;
					}
					case KrCtlType.KR_PICTURE: {
						if ((m_controls[j].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
							if  (((PictureControl)m_controls[j].control).GetCurState() != m_controls[j].dwStateHigh) {
									m_controls[j].dwStateHigh = (short)((PictureControl)m_controls[j].control).GetCurState();
									m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
									m_controls[j].bModified = true;
							}
						}
						break;
					}
					case KrCtlType.KR_GRID: {
						if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
							if  (((ListControl)m_controls[j].control).GetCurSel() != m_controls[j].dwStateHigh) {
								m_controls[j].dwStateHigh = (short)((ListControl)m_controls[j].control).GetCurSel();
								m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
								m_controls[j].bModified = true;
							}
						}
						else {
							if  (((ListControlMob)m_controls[j].control).GetCurSel() != m_controls[j].dwStateHigh) {
								m_controls[j].dwStateHigh = (short)((ListControlMob)m_controls[j].control).GetCurSel();
								m_controls[j].dwStateLow = Fenmero.Utils.Constants.ST_GROUP_FOCUS;
								m_controls[j].bModified = true;
							}
						}
						break;
					}
				}
			}
			return true;
		}
		//*************************************************************
		private void SetItemState(ControlData cd, int iSlot)
		{
			bool bVisible;

			// Applies one control record from the reply: ST_HIDDEN decides visibility, ST_GRAYED
			// decides enabled, and the high word of dwState carries the selection or check value.
			// That value is also copied to dwStateHigh, so the next CompareControlStates can spot
			// user changes.
			if ((cd.dwState & Fenmero.Utils.Constants.ST_HIDDEN) == Fenmero.Utils.Constants.ST_HIDDEN) bVisible = false;
			else bVisible = true;

			// Visibility is only stored in bVisible at the end; SetControlDataX applies it to the
			// page in a second pass once all records are in.
			switch (m_controls[iSlot].nType) {
				case KrCtlType.KR_TEXT: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) == Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) {
						if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX)
						{
							System.Web.UI.WebControls.HyperLink hyperlink = (System.Web.UI.WebControls.HyperLink)m_controls[iSlot].control;
							hyperlink.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
								== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
						}
						else
						{
							System.Web.UI.WebControls.LinkButton linkbutton = (System.Web.UI.WebControls.LinkButton)m_controls[iSlot].control;
							linkbutton.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
								== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
						}
					}
					else {
						if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT) == Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT)
						{
							System.Web.UI.WebControls.Literal literal = (System.Web.UI.WebControls.Literal)m_controls[iSlot].control;
						}
						else
						{
							System.Web.UI.WebControls.Label label = (System.Web.UI.WebControls.Label)m_controls[iSlot].control;
							label.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
								== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
						}
					}
					
					break;
				}

				case KrCtlType.KR_EDITM:
				case KrCtlType.KR_EDIT: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) == Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) {
						System.Web.UI.HtmlControls.HtmlInputFile inFile = (System.Web.UI.HtmlControls.HtmlInputFile)m_controls[iSlot].control;
						inFile.Disabled = ((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED) == Fenmero.Utils.Constants.ST_GRAYED);
					}
					else {
						System.Web.UI.WebControls.TextBox tBox = (System.Web.UI.WebControls.TextBox)m_controls[iSlot].control;
						HandleIntype(m_controls[iSlot], cd.intype);
						tBox.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
							== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					}
					break;
				}

				case KrCtlType.KR_PICTURE: {
					PictureControl pc = (PictureControl)m_controls[iSlot].control;
					pc.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
						== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					// A picture without the CTRL_TABSTOP bit gets a TabIndex of -1.
					if ((cd.dwState & ControlData.CTRL_TABSTOP) != ControlData.CTRL_TABSTOP)
						pc.TabIndex = -1;
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
						// Pictures flagged as list boxes take their state from the high word, and
						// the picture is updated only when it differs.
						if(((PictureControl)m_controls[iSlot].control).GetCurState() != (short)PackStruct.HIWORD((uint)cd.dwState)) {
							m_controls[iSlot].dwStateHigh = (short)(PackStruct.HIWORD((uint)cd.dwState));
							((PictureControl)m_controls[iSlot].control).SetCurState(m_controls[iSlot].dwStateHigh);
						}
					}
					break;
				}
				case KrCtlType.KR_PUSHBUTTON: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_BUTTON) == Fenmero.Utils.Constants.EXTFLAG1_BUTTON) {
						System.Web.UI.WebControls.Button wb = (System.Web.UI.WebControls.Button)m_controls[iSlot].control;
						wb.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
							== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					}
					else {
						System.Web.UI.HtmlControls.HtmlButton hb = (System.Web.UI.HtmlControls.HtmlButton)m_controls[iSlot].control;
						hb.Disabled = ((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED) == Fenmero.Utils.Constants.ST_GRAYED);
					}
					break;
				}					
				case KrCtlType.KR_CHECKBOX: {
					System.Web.UI.WebControls.CheckBox ckBox = (System.Web.UI.WebControls.CheckBox)m_controls[iSlot].control;
					// Flagged checkboxes keep the Checked value restored by GetCookie instead of
					// the server's, but their server state is still recorded in dwStateHigh.
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE) != Fenmero.Utils.Constants.EXTFLAG1_SAVE_COOKIE) {
						ckBox.Checked = (((short)PackStruct.HIWORD((uint)cd.dwState) == 1)?true:false);
					}
					m_controls[iSlot].dwStateHigh = (short)(PackStruct.HIWORD((uint)cd.dwState));
					ckBox.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
						== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					break;
				}
				case KrCtlType.KR_RADIOBUTTON: {
					System.Web.UI.WebControls.RadioButton rBtn = (System.Web.UI.WebControls.RadioButton)m_controls[iSlot].control;
					rBtn.Checked = (((short)PackStruct.HIWORD((uint)cd.dwState) == 1)?true:false);
					m_controls[iSlot].dwStateHigh = (short)(PackStruct.HIWORD((uint)cd.dwState));
					rBtn.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
						== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					break;
				}
				case KrCtlType.KR_COMBO_EDIT:
				case KrCtlType.KR_COMBO:{
					System.Web.UI.WebControls.DropDownList cBox = (System.Web.UI.WebControls.DropDownList)m_controls[iSlot].control;
					cBox.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
						== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
					short w = (short)(PackStruct.HIWORD((uint)cd.dwState));
					// The selection is applied only when the index is below the item count, so a
					// reply with fewer items than the index leaves the old selection in place.
					if (w < cBox.Items.Count)
						cBox.SelectedIndex = m_controls[iSlot].dwStateHigh = w;
					break;
				}
				case KrCtlType.KR_LIST: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) != Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
						System.Web.UI.WebControls.ListBox lBox = (System.Web.UI.WebControls.ListBox)m_controls[iSlot].control;
						lBox.Enabled = (((cd.dwState & Fenmero.Utils.Constants.ST_GRAYED)
							== Fenmero.Utils.Constants.ST_GRAYED)?false:true);
						lBox.SelectedIndex = m_controls[iSlot].dwStateHigh = (short)PackStruct.HIWORD((uint)cd.dwState);
					}
					break;
				}					
				case KrCtlType.KR_TABSTRIP:{
					TabControl tbstrip = (TabControl)m_controls[iSlot].control;
					m_controls[iSlot].dwStateHigh = (short)PackStruct.HIWORD((uint)cd.dwState);
					if (tbstrip.GetCurSel() != m_controls[iSlot].dwStateHigh) 
					{
						tbstrip.SetCurSel(m_controls[iSlot].dwStateHigh);
					}
					break;
				}						
				case KrCtlType.KR_GRID: {
					// During a reload event the grid's own selection is kept, and dwStateHigh is
					// not overwritten either.
					if (!m_bReloadMsg) {
						if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
							m_controls[iSlot].dwStateHigh = (short)PackStruct.HIWORD((uint)cd.dwState);
							if (((ListControl)m_controls[iSlot].control).GetCurSel() != m_controls[iSlot].dwStateHigh) {
								((ListControl)m_controls[iSlot].control).SetCurSel(m_controls[iSlot].dwStateHigh);
							}
						}
						else {
							m_controls[iSlot].dwStateHigh = (short)PackStruct.HIWORD((uint)cd.dwState);
							if (((ListControlMob)m_controls[iSlot].control).GetCurSel() != m_controls[iSlot].dwStateHigh) {
								((ListControlMob)m_controls[iSlot].control).SetCurSel(m_controls[iSlot].dwStateHigh);
							}
						}
					}
					break;
				}
			}
			// Set for every control type, including types the switch does not list.
			m_controls[iSlot].bVisible = bVisible;
		}

		//************************************************************
		private bool GetParentVisible(int iSlot, bool bDefVal)
		{
			// Walks up the nParentID chain and returns false as soon as any level is hidden.
			// Otherwise it returns the bVisible of the topmost control reached, whether that has
			// no parent or its parent ID is not in m_controls.
			bool bRet = bDefVal;
			int iNewSlot;

			// A hidden control stays hidden whatever its parents are.
			if (bDefVal == false) return bDefVal;

			if (m_controls[iSlot].nParentID != 0) {
				if ((iNewSlot = FindCtrlID((int)m_controls[iSlot].nParentID)) != -1) {
					// The parent's own bVisible becomes the new default. For example, a visible
					// edit inside a hidden tab page calls GetParentVisible(pageSlot, false) and
					// gets false.
					return GetParentVisible(iNewSlot, m_controls[iNewSlot].bVisible);
				}
				else
					bRet = m_controls[iSlot].bVisible;
			}
			else 
				bRet = m_controls[iSlot].bVisible;
			return bRet;
		}
		//*****************************************************
		private int FindCtrlID(int nCtrlID)
		{
			int j;

			// Returns the array index of the first control with the given ID, or -1 when
			// m_controls is null or no control matches.
			for (j = 0; m_controls != null && j < m_controls.Length; j++) {
				if (m_controls[j].nCtrlID == nCtrlID)
					return j;
			}
			return -1;
		}

		//*******************************************************
		// hack to set tabstrip's table's parent's color
		private void SetTableColor(int iSlot)
		{
			System.Web.UI.WebControls.TableCell parent;

			switch (m_controls[iSlot].nType) {
				case KrCtlType.KR_TEXT: {
					parent = m_controls[iSlot].cell; 
					break;
				}
				case KrCtlType.KR_TABPAGE: {
					if (m_controls[iSlot].control != null) {
						if (m_controls[iSlot].table != null) {
							parent = (System.Web.UI.WebControls.TableCell)m_controls[iSlot].table.Parent;
							// The cell around a tab page's table gets no background color while
							// that table is hidden.
							if (parent != null && !m_controls[iSlot].table.Visible) {
								if (parent != null) parent.BackColor = System.Drawing.Color.Empty;
							}
						}
					}
					break;
				}
			}

		}
		//************************************************************
		private void SetVisibleState(int iSlot)
		{
			bool bVisible = true;

			// Combines the control's own flag with its parents' through GetParentVisible, then
			// applies the result in a way that suits each control type.
			bVisible = GetParentVisible(iSlot, m_controls[iSlot].bVisible);
			switch (m_controls[iSlot].nType) {
				case KrCtlType.KR_IMAGE: {
					// An image with no text is hidden even when its parents are visible.
					if (m_controls[iSlot].sText.Length == 0)
						m_controls[iSlot].control.Visible = false;
					else
						m_controls[iSlot].control.Visible = bVisible;
					break;
				}
				case KrCtlType.KR_TABSTRIP: {
					TabControl tabstrip = (TabControl)m_controls[iSlot].control;
					tabstrip.SetVisible(bVisible);
					break;
				}
				case KrCtlType.KR_TABPAGE: {
					if (m_controls[iSlot].control != null) {
						m_controls[iSlot].control.Visible = bVisible;
						if (m_controls[iSlot].table != null) {
							System.Web.UI.WebControls.TableCell parent = (System.Web.UI.WebControls.TableCell)m_controls[iSlot].table.Parent;
							m_controls[iSlot].table.Visible = bVisible;
						
							// Clearing the parent cell's color when the page hides matches what
							// SetTableColor does after it.
							if (bVisible == false) { 
								if (parent != null) parent.BackColor = System.Drawing.Color.Empty;
							}
						}

					}
					break;
				}
				default: {
					if (m_controls[iSlot].control != null)
						m_controls[iSlot].control.Visible = bVisible;
					break;
				}
			}
		}
		//*************************************************************
		private void SetItemText(int iSlot, int nTextOffset, byte[] btTexts)
		{
			int nSize, nIter;
			byte[] cText;

			// Combos, lists and grids read their items from btTexts through their own parsers;
			// every other type reads one zero-terminated string starting at nTextOffset into
			// sText, which the switch below then shows.
			if ((m_controls[iSlot].nType == KrCtlType.KR_COMBO) 
				|| (m_controls[iSlot].nType == KrCtlType.KR_COMBO_EDIT)
				|| (m_controls[iSlot].nType == KrCtlType.KR_LIST) 
				|| (m_controls[iSlot].nType == KrCtlType.KR_GRID)) {
				if (m_controls[iSlot].nType == KrCtlType.KR_GRID)
					AddGridItems(iSlot, nTextOffset, btTexts);
				else if (m_controls[iSlot].nType == KrCtlType.KR_LIST)
					AddListboxItems(iSlot, nTextOffset, btTexts);
				else
					AddComboboxItems(iSlot, nTextOffset, btTexts);
			}
			else { // normal control
				nSize = 0;
				// Counts bytes up to the first zero or the end of the array. For example, bytes
				// 'H','i',0 at offset 5 give nSize 2 and the text "Hi".
				for (nIter = nTextOffset; (nIter < btTexts.Length) 
					&& (btTexts[nIter] != 0x00); nIter++) {
					nSize++;
				}
				cText = new byte[nSize];
				Fenmero.MemOp.PackStruct.MemCopy(btTexts, nTextOffset, cText, 0, nSize);
				m_controls[iSlot].sText = Fenmero.MemOp.CvtAnsiToString.Cvt(cText);
			}

			switch (m_controls[iSlot].nType) {
				case KrCtlType.KR_TEXT:
				{
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) == Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) {
						if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
							System.Web.UI.WebControls.HyperLink hlink = (System.Web.UI.WebControls.HyperLink)m_controls[iSlot].control;
							// Link text and target come from the first and second parts returned
							// by Form.SplitText, after a leading '@' has been removed.
							string sText = m_controls[iSlot].sText;
							//handle images in hlinks
							if (sText.Length > 0 && sText[0] == '@')
								sText = sText.Substring(1);
							// sText keeps the '@'; only the local copy used for the hyperlink
							// loses it.
							hlink.Text = QUARARIX.Form.SplitText(sText, 1, 1);
							hlink.NavigateUrl = QUARARIX.Form.SplitText(sText, 2, 1);
						}
						else {
							System.Web.UI.WebControls.LinkButton lbutton = (System.Web.UI.WebControls.LinkButton)m_controls[iSlot].control;
							lbutton.Text = m_controls[iSlot].sText;
						}
					}
					else {
						if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT) == Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT) {
							System.Web.UI.WebControls.Literal literal = (System.Web.UI.WebControls.Literal)m_controls[iSlot].control;
							literal.Text = m_controls[iSlot].sText;
						}
						else {
							System.Web.UI.WebControls.Label label = (System.Web.UI.WebControls.Label)m_controls[iSlot].control;
							label.Text = m_controls[iSlot].sText;
						}
					}
					break;
				}
				case KrCtlType.KR_PICTURE: {
					PictureControl pc = (PictureControl)m_controls[iSlot].control;
					pc.SetText(m_controls[iSlot].sText);
					break;
				}
				case KrCtlType.KR_PUSHBUTTON: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_BUTTON) == Fenmero.Utils.Constants.EXTFLAG1_BUTTON) {
						System.Web.UI.WebControls.Button wbutton = (System.Web.UI.WebControls.Button)m_controls[iSlot].control;
						wbutton.Text = CvtAnsiToString.StripAnd(m_controls[iSlot].sText);
					}
					else {
						System.Web.UI.HtmlControls.HtmlButton hbutton = (System.Web.UI.HtmlControls.HtmlButton)m_controls[iSlot].control;
						hbutton.InnerText = CvtAnsiToString.StripAnd(m_controls[iSlot].sText);
					}
					break;
				}
				case KrCtlType.KR_DATEPICK: {
					DatePick dtpick = (DatePick)m_controls[iSlot].control;
					dtpick.Date = m_controls[iSlot].sText;
					break;
				}
				case KrCtlType.KR_EDITM:
				case KrCtlType.KR_EDIT: {
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) == Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) {
						// no need to set file because all it does is caption the ctrl.
					}
					else {
						System.Web.UI.WebControls.TextBox textButton = (System.Web.UI.WebControls.TextBox)m_controls[iSlot].control;
						textButton.Text = m_controls[iSlot].sText;
					}
					break;
				}
				case KrCtlType.KR_CHECKBOX: {
					System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)m_controls[iSlot].control;
					checkBox.Text = CvtAnsiToString.StripAnd(m_controls[iSlot].sText);
					break;
				}
				case KrCtlType.KR_RADIOBUTTON: {
					System.Web.UI.WebControls.RadioButton radioButton = (System.Web.UI.WebControls.RadioButton)m_controls[iSlot].control;
					radioButton.Text = CvtAnsiToString.StripAnd(m_controls[iSlot].sText);
					break;
				}
				case KrCtlType.KR_TABSTRIP: {
					TabControl tbstrip = (TabControl)m_controls[iSlot].control;
					tbstrip.SetTabs(m_controls[iSlot].sText);
					break;
				}
				case KrCtlType.KR_IMAGE: {
					string caption;
					// An empty first part means the whole text is used as the image name.
					// Otherwise the first part is the image and the second part becomes the link
					// target or the alternate text.
					caption = QUARARIX.Form.SplitText(m_controls[iSlot].sText, 1, 1);
					if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) == Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) {
						System.Web.UI.WebControls.HyperLink hlink = (System.Web.UI.WebControls.HyperLink)m_controls[iSlot].control;
						if (m_controls[iSlot].sText.Length == 0)
							hlink.Visible = false;
						else
							hlink.Visible = true;
						// An image with empty text is hidden here as well as in SetVisibleState,
						// and the image URL is still built from the empty string.
						if (caption.Length <= 0)
							hlink.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(m_controls[iSlot].sText);
						else {
							hlink.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(caption);
							hlink.NavigateUrl = QUARARIX.Form.SplitText(m_controls[iSlot].sText, 2, 1);
						}
					}
					else {
						System.Web.UI.WebControls.Image img = (System.Web.UI.WebControls.Image)m_controls[iSlot].control;
						if (m_controls[iSlot].sText.Length == 0)
							img.Visible = false;
						else
							img.Visible = true;
						if (caption.Length <= 0)
							img.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(m_controls[iSlot].sText);
						else {
							img.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(caption);
							img.AlternateText = QUARARIX.Form.SplitText(m_controls[iSlot].sText, 2, 1);
						}
					}
					break;
				}

			}
		}

		//*************************************************************
		private void AddListboxItems(int iSlot, int nTextOffset, byte[] btTexts)
		{
			// SelectList controls take the whole array at once; plain ListBoxes are cleared and
			// refilled, so items from earlier replies never remain.
			string[] szItems = PackStruct.ExtractListItems(nTextOffset, btTexts);
			int nIter;

			if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
				SelectList selList = (SelectList)m_controls[iSlot].control;
				selList.SetItems(szItems);
			}
			else {
				System.Web.UI.WebControls.ListBox listB = (System.Web.UI.WebControls.ListBox)m_controls[iSlot].control;
				System.Web.UI.WebControls.ListItemCollection listCol = listB.Items;
				// Clearing also drops the selection, which SetItemState sets again afterwards
				// because SetControlDataX sets text before state.
				listCol.Clear();
				for (nIter = 0; nIter < szItems.Length; nIter++) {
					listCol.Add(szItems[nIter]);
				}
			}
		}

		//*************************************************************
		private void AddGridItems(int iSlot, int nTextOffset, byte[] btTexts)
		{
			string[] szItems;
			int nCols=0;
			System.Web.UI.Control control;

			// The grid's column count is read first because ExtractGridItems needs it to split the
			// flat text into cells.
			if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
				nCols = ((ListControl)m_controls[iSlot].control).GetCols();
			}
			else {
				nCols = ((ListControlMob)m_controls[iSlot].control).GetCols();
			}
			// The parsed items replace the grid data through SetData on the same control type
			// chosen by the phone-device flag.
			szItems = PackStruct.ExtractGridItems(nTextOffset, btTexts, nCols);
			control = m_controls[iSlot].control;
			if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
				((ListControl)control).SetData(szItems);
			}
			else {
				((ListControlMob)control).SetData(szItems);
			}
		}
		//*************************************************************
		private void AddComboboxItems(int iSlot, int nTextOffset, byte[] btTexts)
		{
			// Items are rebuilt from scratch on each reply, as for list boxes, and SetItemState
			// sets the selection after this runs.
			string[] szItems = PackStruct.ExtractComboItems(nTextOffset, btTexts);
			int nIter;
			System.Web.UI.WebControls.DropDownList cbBox =
				(System.Web.UI.WebControls.DropDownList)m_controls[iSlot].control;
			System.Web.UI.WebControls.ListItemCollection listCol = cbBox.Items;

			listCol.Clear();
			for (nIter = 0; nIter < szItems.Length; nIter++) {
				listCol.Add(szItems[nIter]);
			}
		}

		//*************************************************************
		private void ExtractJSControls(string sText)
		{
			string msg = sText;
			int idIndx;
			int ctrlID;
			int pos = 0, equalSign;
			int iSlot;
			string idPart, sEvent, sScript;
			int endPos;
			string token = "[[JSCRIPTCTRL]]";
			string endToken = "[[/JSCRIPTCTRL]]";
			
			// Both markers must be present; otherwise no event handlers are attached.
			pos = sText.IndexOf(token);
			endPos = sText.IndexOf(endToken);
			if ((pos == -1) || (endPos == -1))
				return;
			// The section kept starts at the opening marker and stops before the closing one; the
			// loop below then looks inside it for [[CTRLID=n]] entries.
			msg = sText.Substring(pos, endPos - pos);
			token = "[[CTRLID=";
			pos = msg.IndexOf(token);
			while (pos != -1) {
				// 9 is the length of "[[CTRLID=". For example, "[[CTRLID=12]]onclick=go()" gives
				// the ID 12, the event onclick and the script go().
				msg = msg.Substring(pos + 9);
				idIndx = msg.IndexOf("]]");
				idPart = msg.Substring(0, idIndx);
				ctrlID = Int32.Parse(idPart);
				pos = msg.IndexOf(token);
				// Event text runs from after "]]" to the next [[CTRLID= marker, or to the end of
				// the section for the last entry.
				if (pos == -1)
					sEvent = msg.Substring(idIndx + 2);
				else
					sEvent = msg.Substring(idIndx + 2, pos - idIndx - 2);
				// Only the first '=' splits the event from the script, so the script itself may
				// contain '='. An entry without '=' gets an empty event and is skipped.
				equalSign = sEvent.IndexOf("=");
				if (equalSign != -1) {
					sScript = sEvent.Substring(equalSign + 1);
					sEvent = sEvent.Substring(0, equalSign);
				}
				else {
					sEvent = "";
					sScript = "";
				}
				// Unknown control IDs and empty events are ignored; the handler becomes an HTML
				// attribute on the matching control type.
				if (((iSlot = FindCtrlID(ctrlID)) != -1) && (sEvent.Length>0)) {
					switch (m_controls[iSlot].nType) {
						case KrCtlType.KR_TEXT:
						{
							if ((m_controls[iSlot].dwFlags1 & 
								Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) == 
								Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) {
								if ((m_controls[iSlot].dwFlags1 & 
									Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) == 
									Fenmero.Utils.Constants.EXTFLAG1_LISTBOX) {
									((System.Web.UI.WebControls.HyperLink)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
								}
								else {
									((System.Web.UI.WebControls.LinkButton)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
								}
							}
							else {
								// Rich-text literals have no Attributes collection, so only plain
								// labels receive the handler.
								if ((m_controls[iSlot].dwFlags1 &
									Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT) !=
									Fenmero.Utils.Constants.EXTFLAG1_RICH_TEXT) {
									((System.Web.UI.WebControls.Label)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
								}
							}
							break;
						}
						case KrCtlType.KR_PICTURE: {
							((PictureControl)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							break;
						}
						case KrCtlType.KR_PUSHBUTTON: {
							if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_BUTTON) == Fenmero.Utils.Constants.EXTFLAG1_BUTTON) {
								((System.Web.UI.WebControls.Button)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							}
							else {
								((System.Web.UI.HtmlControls.HtmlButton)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							}
							break;
						}
						case KrCtlType.KR_EDITM:
						case KrCtlType.KR_EDIT: {
							// file inputs cant take these events
							if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) != Fenmero.Utils.Constants.EXTFLAG1_INPUTFILE) {
								((System.Web.UI.WebControls.TextBox)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							}
							break;
						}
						case KrCtlType.KR_CHECKBOX: {
							((System.Web.UI.WebControls.CheckBox)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							break;
						}
						case KrCtlType.KR_RADIOBUTTON: {
							((System.Web.UI.WebControls.RadioButton)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							break;
						}
						case KrCtlType.KR_TABSTRIP: {
							((TabControl)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							break;
						}
						case KrCtlType.KR_IMAGE: {
							if ((m_controls[iSlot].dwFlags1 & Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF) == Fenmero.Utils.Constants.EXTFLAG1_HTML_HREF)
								((System.Web.UI.WebControls.HyperLink)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							else
								((System.Web.UI.WebControls.Image)m_controls[iSlot].control).Attributes.Add(sEvent, sScript);
							break;
						}
					}
				}
			}
		}

		//*************************************************************
		private void ExtractJScriptFile(string sText)
		{
			string msg, token = "[[JSCRIPTFILE]]", endToken = "[[/JSCRIPTFILE]]";
			int pos, endPos;
			int size = token.Length; // same as end token
			int nBodyOnLoadPos;

			// Takes the dialog's script from between [[JSCRIPTFILE]] and [[/JSCRIPTFILE]]. When
			// either marker is missing, m_sScript keeps the earlier dialog's value while the
			// BodyOnLoad flag is cleared.
			pos = sText.IndexOf(token);
			endPos = sText.IndexOf(endToken);
			m_bBodyOnLoad = false;
			if ((pos == -1) || (endPos == -1)) 
				return;

			// The start index skips past the opening marker; the end index stops where the closing
			// marker begins, so the closing marker's length never enters the calculation.
			msg = sText.Substring(pos+size, endPos - pos - size);
			m_sScript = msg;
			m_sScript = m_sScript.Trim();
			if (m_sScript.Length > 0) {
				// Only non-empty scripts are wrapped in a script tag, so an empty section leaves
				// GetJScript returning an empty string.
				m_sScript = "<script language=javascript> " + m_sScript + 
					" </script>";
			}
			// lets see if their is a function BodyOnLoad in m_sScript
			nBodyOnLoadPos = pos = msg.IndexOf("BodyOnLoad()");
			if (nBodyOnLoadPos != -1) {	// check if looking at function definition
				// The text before the first "BodyOnLoad()" is taken without the character just
				// before it, then trailing whitespace is trimmed, since TrimEnd with an empty
				// array trims whitespace.
				msg = msg.Substring(0, (pos - 1)).TrimEnd(new char[0]);
				if (msg.Length >= 8) {
					// For "function BodyOnLoad() {…}", the match is at 9 and the text before it
					// trims to "function", so the flag is set; a plain call such as "x();
					// BodyOnLoad();" leaves it false.
					if ((msg.Substring(msg.Length - 8)) == "function") {		
						m_bBodyOnLoad = true;
					}
				}
			}
		}

		//*************************************************************
		private void ExtractTitle(string sText)
		{
			string msg, token = "[[WINDOW]]", endToken = "[[/WINDOW]]";
			int pos, endPos;
			int size = token.Length; // same as end token

			// The title is read between the markers and trimmed; without both markers, m_sTitle
			// keeps its previous value.
			pos = sText.IndexOf(token);
			endPos = sText.IndexOf(endToken);
			if ((pos == -1) || (endPos == -1)) 
				return;

			msg = sText.Substring(pos+size, endPos - pos - size);
			m_sTitle = msg;
			m_sTitle = m_sTitle.Trim();
		}

		private void ExtractJavaScripts(string sText)
		{
			// All three parsers read the same dialog text independently, so their order only
			// matters in that each sets its own fields.
			ExtractTitle(sText);
			ExtractJSControls(sText);
			ExtractJScriptFile(sText);
		}
		//*************************************************************
		private void SetDlgTexts(int nTextOffset, byte[] btTexts)
		{
			int nSize, nIter;
			byte[] cText;
			string sText;

			// -1 means the dialog record carries no text.
			if (nTextOffset == -1)
				return;
			nSize = 0;
			for (nIter = nTextOffset; (nIter < btTexts.Length) 
				&& (btTexts[nIter] != 0x00); nIter++) {
				nSize++;
			}
			cText = new byte[nSize];
			Fenmero.MemOp.PackStruct.MemCopy(btTexts, nTextOffset, cText, 0, nSize);
			sText = Fenmero.MemOp.CvtAnsiToString.Cvt(cText);
			ExtractJavaScripts(sText);
		}
		//*************************************************************
		private int SetControlDataX(ControlData[] ctrls, byte[] btTexts)
		{
			int j, iSlot;

			// For each record in the reply, the matching control gets its text before its state,
			// because filling a list clears its selection. The record with ID -9999 holds the
			// dialog text, with title and scripts, instead of a control.
			for (j = 0; j < ctrls.Length; j++)
			{
				if ((iSlot = FindCtrlID(ctrls[j].nCtrlID)) != -1) {

					if (ctrls[j].nTextOffset >= 0)
						SetItemText(iSlot, ctrls[j].nTextOffset, btTexts);

					SetItemState(ctrls[j], iSlot);
				}
				else if (ctrls[j].nCtrlID == -9999) {
					// Only reached when no control has the ID -9999.
					SetDlgTexts(ctrls[j].nTextOffset, btTexts);
				}
			}
			// Visibility runs in a second pass after every record has been applied, so
			// GetParentVisible sees the parents' new bVisible values whatever order the records
			// came in.
			for (j = 0; m_controls != null && j < m_controls.Length; j++) {
				SetVisibleState(j);
				SetTableColor(j);
			}
			return 0;
		}

		//************************************************
		private string GetItemText(int iSlot, int nTextOffset, byte[] btTexts)
		{
			int nSize, nIter;
			byte[] cText;

			// Reads a zero-terminated string from btTexts at nTextOffset, the same way SetItemText
			// does.
			nSize = 0;
			for (nIter = nTextOffset; (nIter < btTexts.Length) 
				&& (btTexts[nIter] != 0x00); nIter++) {
				nSize++;
			}
			cText = new byte[nSize];
			Fenmero.MemOp.PackStruct.MemCopy(btTexts, nTextOffset, cText, 0, nSize);
			return Fenmero.MemOp.CvtAnsiToString.Cvt(cText);
		}

		//*****************************************************
		public string MakeFrameCtrlData(byte[] btResult)
		{
			// Decodes a reply and returns its control texts as one string with "|" between fields,
			// in groups of three: "KR" plus the ID, "0", then the text. For example, control 5
			// with "abc" and control 7 with "" give "KR5|0|abc|KR7|0|". Records without text are
			// skipped, and m_controls is not used.
			string msg = "";
			ProtoFld pktRes = new ProtoFld();
			PackStruct pack = new PackStruct();

			pktRes.FromByte(btResult);
			if (pktRes.nControls > 0) {
				ControlData[] ctrls;
				int btTextSize;
				byte[] btTextsX;
				int iSlot;

				ctrls = pack.ExtractControls(pktRes, btResult);
				// The text block is whatever follows the fixed-size control records. For example,
				// records at offset 40, three records of 20 bytes and a 200-byte reply leave 200 -
				// (40 + 60) = 100 bytes of texts.
				btTextSize = btResult.Length - (pktRes.nOffsetControls + ControlData.STRUCT_SIZE*pktRes.nControls);
				btTextsX = new byte[btTextSize];
				PackStruct.MemCopy(btResult, pktRes.nOffsetControls + 
					ControlData.STRUCT_SIZE*pktRes.nControls, btTextsX, 0, btTextSize);

				for (iSlot = 0; iSlot < ctrls.Length; iSlot++)
				{
					if (ctrls[iSlot].nTextOffset >= 0) {
						// The separator goes only between groups, so the string neither starts nor
						// ends with a separator of its own.
						if (msg.Length > 0)
							msg += @"|";
						msg += @"KR"+ctrls[iSlot].nCtrlID.ToString();
						msg += @"|";
						msg += "0";
						msg += @"|";
						msg += GetItemText(iSlot, ctrls[iSlot].nTextOffset, btTextsX);
					}
				}
			}
			return msg;
		}

		//*****************************************************
		private int SetControlData(byte[] btResult)
		{
			int nResult = 0;

			ProtoFld pktRes = new ProtoFld();
			PackStruct pack = new PackStruct();

			pktRes.FromByte(btResult);
			if (pktRes.nControls > 0) {
				ControlData[] ctrls;
				int btTextSize;
				byte[] btTextsX;

				ctrls = pack.ExtractControls(pktRes, btResult);
				// Same layout as in MakeFrameCtrlData: texts begin after nOffsetControls plus
				// STRUCT_SIZE times the record count, and the offsets in the records count from
				// that point.
				btTextSize = btResult.Length - (pktRes.nOffsetControls + ControlData.STRUCT_SIZE*pktRes.nControls);
				btTextsX = new byte[btTextSize];
				PackStruct.MemCopy(btResult, pktRes.nOffsetControls + 
					ControlData.STRUCT_SIZE*pktRes.nControls, btTextsX, 0, btTextSize);

				// SetControlDataX always returns 0, so a reply with controls yields 0, and one
				// without controls yields the initial 0.
				nResult = SetControlDataX(ctrls, btTextsX);
			}
			return nResult;
		}

		//*****************************************************
		private void ModifyListControl(FenmeroGrid[] griddesc)
		{
			// Passes the whole griddesc array to each grid named in it, calling SetNewDesc once
			// for each run of equal consecutive IDs; an ID that reappears after a different one is
			// handled again. j starts at -1 so the first entry always starts a run.
			int iSlot, j = -1;

			for (int i = 0; i < griddesc.Length; i++) {
				if (j != griddesc[i].nCtrlID) {
					j = griddesc[i].nCtrlID;
					if ((iSlot = FindCtrlID(j)) != -1) {
						if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
							((ListControl)m_controls[iSlot].control).SetNewDesc(griddesc);
						}
						else {
							((ListControlMob)m_controls[iSlot].control).SetNewDesc(griddesc);
						}

					}
				}
			}
		}

		//****
		private int ParseEventResults(byte[] btResult)
		{
			ProtoFld pRes = new ProtoFld();
			int nRet=0;
			int nSess;

			pRes.FromByte(btResult);
			nSess = Global.GetSessionIndex();
			// A system error in the high word of the opcode stores the error message in the
			// session and returns -1, which makes ExecuteEvent or ContinueEvent send the user to
			// an error page.
			if ((int)PackStruct.HIWORD((uint)pRes.nOpCode) == Generic.WTSE_SYSTEM_ERROR) {
				Global.m_cCommon[nSess].m_session.m_c.m_sErrMsg = pRes.GetErrMsg(btResult);
				return -1;
			}
			// A quit code returns 1 before anything is applied, but only when the session is not
			// showing a message box; ExecuteEvent turns the 1 into m_bQuit.
			if (!Global.m_cCommon[nSess].m_session.m_bDoMsgBox && (pRes.nOpCode == ProtoFld.CODE_QUIT)) return 1;

			if (pRes.nGridRows > 0) {
				ModifyListControl(Global.m_cCommon[nSess].m_session.m_c.m_grid);
			}
			// Grid descriptions are applied before control data, so grids have their new layout
			// when their items arrive.
			if (pRes.nControls > 0)
				nRet = SetControlData(btResult);
			// When the reply carries both controls and a load item, LoadPage's result replaces the
			// control-data result; both return 0.
			if (pRes.nExecItems > 0)
				nRet = LoadPage(btResult);
			// Focus is taken from every non-error, non-quit reply, including replies with no
			// controls or load items.
			GetCtrlFocus(pRes);
			return nRet;
		}

		//**************************************************
		private void GetCtrlFocus(ProtoFld pRes)
		{
			int iSlot;

			// With no controls set, the focus ID keeps its earlier value; with controls set, an
			// unknown ID clears it to an empty string.
			if (m_controls != null) {
				if ((iSlot = FindCtrlID(pRes.nCtrlCurr)) != -1)
				{
					m_sFocusID = m_controls[iSlot].control.ID;
				}
				else {
					m_sFocusID = "";
				}
			}
		}

		//**************************************************
		private string ExtractSpec(string sText, string sItem) 
		{
			int iPos, delim;
			// Returns sItem with its value, up to the next comma or the end of the string, or ""
			// when sItem does not occur.
			int size = sItem.Length;			// 1st delim
			
			iPos = sText.IndexOf(sItem);
			if (iPos == -1)
				return "";
			// The comma search starts at the item itself, not after its value. For
			// "width=300,height=200" and "width=", iPos is 0, the comma is at 9, and the value is
			// Substring(6, 3), "300".
			delim = sText.IndexOf(",", iPos);// 2nd delim
			if (delim == -1)
				delim = sText.Length;
			// The result always begins with sItem exactly as passed, even when the match was found
			// later in the text.
			string temp = sText.Substring(iPos + size, delim - iPos - size);
			return sItem + temp;
		}

		//*****************************************************
		private int LoadPage(byte[] btResult)
		{
			ProtoFld pktRes = new ProtoFld();
			PackStruct pack = new PackStruct();
			LoadDesc load;
			string reformatted;
			int pos;

			// Stores the load request in the session, then either leaves the page for the new
			// dialog or, with EDEF_LDF_DONTLOAD, records a new dialog and its window specs for
			// this page to open.
			pktRes.FromByte(btResult);
			if (pktRes.nExecItems > 0) {
				load = pack.ExtractLoadPacket(pktRes, btResult);
				// Load parameters go to the session before any redirect, so the next request,
				// quararix.aspx?dlg=new, can pick them up.
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetLoadParams(load.sProgram, load.sArgs, load.dwFlags);
				// Response.Redirect with one argument and Server.Transfer both end the current
				// response, so nothing after this branch runs for this request.
				if (load.dwFlags != Fenmero.Utils.Constants.EDEF_LDF_DONTLOAD) { 
					// redirect to force session updates
					if ((System.Web.HttpContext.Current.Request.Params["debug"] != null)
						&& ((System.Web.HttpContext.Current.Request.Params["debug"] == "1")
						|| (System.Web.HttpContext.Current.Request.Params["debug"] == "yes")))
						System.Web.HttpContext.Current.Response.Redirect("quararix.aspx?dlg=new&debug=yes");
					else {
						if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
							// use server.transfer instead of response.redirect so cookie "SessionCookie" can be retained.
							System.Web.HttpContext.Current.Server.Transfer("quararix.aspx?dlg=new");
						}
						else
							System.Web.HttpContext.Current.Response.Redirect("quararix.aspx?dlg=new");
					}
				}
				else {
					// Specs are lowercased, so the name checks below match any case.
					m_sNewDlg = "new";
					m_sSpecs = load.sSpecs.ToLower();
					if (m_sSpecs.Length > 0) {
						// Rebuilds the specs in a fixed order: width and height only when present,
						// then toolbar, status, menubar, location and resizable, each with a
						// default when missing. For example, "Width=400,Status=yes" becomes
						// "width=400,toolbar=yes,status=yes,menubar=yes,location=yes,resizable=yes".
						reformatted = "";
						if ((pos = m_sSpecs.IndexOf("width")) != -1) {
							reformatted += ExtractSpec(m_sSpecs, "width=");
							reformatted += ",";
						}
						if ((pos = m_sSpecs.IndexOf("height")) != -1) {
							reformatted += ExtractSpec(m_sSpecs, "height=");
							reformatted += ",";
						}
						// The name test uses no '=', so "toolbar" without "=" gives an empty
						// ExtractSpec result and an empty entry between commas.
						if ((pos = m_sSpecs.IndexOf("toolbar")) == -1)
							reformatted += @"toolbar=yes";
						else
							reformatted += ExtractSpec(m_sSpecs, "toolbar=");
						reformatted += ",";
						if ((pos = m_sSpecs.IndexOf("status")) == -1)
							reformatted += @"status=no";
						else
							reformatted += ExtractSpec(m_sSpecs, "status=");
						reformatted += ",";
						if ((pos = m_sSpecs.IndexOf("menubar")) == -1)
							reformatted += @"menubar=yes";
						else
							reformatted += ExtractSpec(m_sSpecs, "menubar=");
						reformatted += ",";
						if ((pos = m_sSpecs.IndexOf("location")) == -1)
							reformatted += @"location=yes";
						else
							reformatted += ExtractSpec(m_sSpecs, "location=");
						reformatted += ",";
						if ((pos = m_sSpecs.IndexOf("resizable")) == -1)
							reformatted += @"resizable=yes";
						else
							reformatted += ExtractSpec(m_sSpecs, "resizable=");
						m_sSpecs = reformatted;
					}
				}

			}
			return 0;
		}

		//**************************************************
		public bool ExecuteEvent(uint dwDlgID, FenmeroControl[] controls, int iMsg,
			int wp, int lp, int nFlags)
		{
			// nRet stays -1 if the session's Event call returns false, so a send failure takes the
			// same error path as an error reply.
			int nRet = -1;
			PackStruct pack = new PackStruct();
			ProtoFld pStruct = new ProtoFld();
			Event ev = new Event();

			m_controls = controls;
			m_dwDlgID = dwDlgID;
			// Focus events and dialogs without controls send no control changes. KR_EC_LOADED
			// compares only when nFlags is 1; otherwise the states are reset without being
			// compared, so nothing is marked modified.
			if ((controls != null) && // if dialog has controls
				(iMsg != Fenmero.Utils.Constants.KR_EC_SETFOCUS)) // and not focus event
				// update state of controls
				CompareState(((iMsg != Fenmero.Utils.Constants.KR_EC_LOADED) || (nFlags == 1)));
			
			pStruct.dwDlgID = m_dwDlgID;

			ev.uiMsg = iMsg;
			ev.wp = wp;
			ev.lp = lp;

			// Set after the comparison but before the reply is parsed, since SetItemState reads
			// it.
			m_bReloadMsg = (iMsg == Fenmero.Utils.Constants.KR_EC_LOADED) && (wp == 1);

			// The packet carries the dialog ID, the message with its wp and lp, every control
			// record and the text block; the reply lands in the session's m_btResult.
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.Event(pack.MakeControlPacket(pStruct, 
				ev, m_controls, m_btTextBlock)) ) {

				// parse opcodes
				if (iMsg == Fenmero.Utils.Constants.KR_EC_CLOSE || iMsg == (int)Messages.APPLET_PDAOPTIMIZE) { // returning from a dialog, dont touch results.
					nRet = 0;
				}
				else
					nRet = ParseEventResults(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.m_btResult);
			}
			// The next event starts writing texts at offset 0 again, into a new one-byte block.
			m_nOffset = 0;		// the texts added for this event went with it
			m_btTextBlock = new byte[1];

			// On error, a session whose boot flag is still BOOT_NOTINIT is redirected to its boot
			// dialog; any other session is transferred to SysErr.aspx.
			if (nRet == -1) { // error

				if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_nBootFlag == FenmeroSession.BOOT_NOTINIT)
				{
					// goto boot dialog instead
					string sBootRedirect = string.Format("quararix.aspx?dlg={0}", 
						Global.m_cCommon[Global.GetSessionIndex()].m_session.GetBootDlg());
					System.Web.HttpContext.Current.Response.Redirect(sBootRedirect);
				}
				else
					System.Web.HttpContext.Current.Server.Transfer("SysErr.aspx");
			}
			// A quit reply sets m_bQuit, which the page reads through CodeQuit; the method itself
			// returns true on every path that completes.
			if (nRet == 1) {
				m_bQuit = true;
			}
			return true;
		}

		//*************************************************************
		public bool CodeQuit() 
		{
			// Set only by an ExecuteEvent whose reply was a quit code; nothing in this class
			// clears it again.
			return m_bQuit;
		}

		//**************************************************
		public bool ContinueEvent(uint dwDlgID, FenmeroControl[] controls, int iReplyCode)
		{
			// Sends only the dialog ID and a reply code, with no control comparison or text block.
			// If the session call fails, nRet stays 0, so only an error reply leads to
			// SysErr.aspx.
			int nRet = 0;
			PackStruct pack = new PackStruct();
			ProtoFld pStruct = new ProtoFld();

			m_controls = controls;
			m_dwDlgID = dwDlgID;
			pStruct.dwDlgID = m_dwDlgID;

			// pStruct is filled in but not sent; the session call takes the dialog ID and the
			// reply code directly.
			if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.ContinueEvent(m_dwDlgID, iReplyCode)) {
				nRet = ParseEventResults(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_c.m_btResult);
			}
			if (nRet == -1) {
				System.Web.HttpContext.Current.Server.Transfer("SysErr.aspx");
			}
			return true;
		}
		//**************************************************
		public string GetFocus()
		{
			// Null until a reply has been parsed with controls present, and an empty string when
			// the reply's focus control is not found.
			return m_sFocusID;
		}
		//**************************************************
		public string GetNewDlg()
		{
			return m_sNewDlg;
		}

		//***
		public string GetSpecs()
		{
			// Null until LoadPage has handled a reply with EDEF_LDF_DONTLOAD.
			return m_sSpecs;
		}
		//***********************************************************
		// called by client to set selected items in their listboxes
		// otherwise it will be lost on every client request
		public void SetListControlSel(FenmeroControl[] controls, string sStr)
		{
			int n;
			int iSlot;
			string sub;
			int ctrlID, sel;

			// An empty string returns before m_controls is replaced, so the previous control array
			// stays in place.
			if (sStr.Length == 0) return;

			m_controls = controls;

			//splitting of control id's should follow the format below:
			//1,1=0,2=1
			do {
				// n = next comma pos
				n = sStr.IndexOf(",");
				if (n != -1) {
					sub = sStr.Substring(0, n);
					sStr = sStr.Substring(n+1);
				}
				else {
					sub = sStr;
				}
				// e = equal sign pos (n keeps the comma pos for the loop)
				int e = sub.IndexOf("=");
				// Int32.Parse throws on non-numeric parts. Entries without '=' get ID -1 and match
				// a control only if one has that ID, so in "1,1=0,2=1" the leading "1" is skipped.
				if (e != -1) {
					ctrlID = Int32.Parse(sub.Substring(0, e));
					sel = Int32.Parse(sub.Substring(e+1));
				}
				else {
					ctrlID = sel = -1;
				}
				// Each matched control is assumed to be a grid, since it is cast to ListControl or
				// ListControlMob.
				if ((iSlot = FindCtrlID(ctrlID)) >= 0) {
					if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
						((ListControl)m_controls[iSlot].control).SetCurSelInternal(sel);
					}
					else {
						((ListControlMob)m_controls[iSlot].control).SetCurSelInternal(sel);
					}
				}
			}
			while (n != -1);
		}

		//*************************************************************
		// if the page is not posted, then the listsel state is lost
		// this function should be called for every non postback so
		// that the server can store where the list cursel is
		// during postbacks use setlistctrlsel
		public string GetListControlSel()
		{
			// Builds "id=value" pairs joined by commas for grids only, with the value as
			// GetCurSelInternal() minus one. Grids whose internal value is 0 or less are left out,
			// so "12=2" means control 12 reported 3. Requires m_controls to be set.
			string t = "", msg = "";
			int j;

			for (j = 0; j < m_controls.Length; j++) {
				if (m_controls[j].nType == KrCtlType.KR_GRID) {
					if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) {
						// The comma goes only between pairs, so a single grid gives "id=value"
						// with no separator.
						if (((ListControl)m_controls[j].control).GetCurSelInternal() > 0) {
							if (msg.Length > 0)
								msg += @",";
							t = string.Format("{0}={1}", m_controls[j].nCtrlID.ToString(),
								((ListControl)m_controls[j].control).GetCurSelInternal()-1);
							msg += t;
						}
					}
					else {
						if (((ListControlMob)m_controls[j].control).GetCurSelInternal() > 0) {
							if (msg.Length > 0)
								msg += @",";
							t = string.Format("{0}={1}", m_controls[j].nCtrlID.ToString(),
								((ListControlMob)m_controls[j].control).GetCurSelInternal()-1);
							msg += t;
						}
					}
				}
			}
			return msg;
		}

	}
}
