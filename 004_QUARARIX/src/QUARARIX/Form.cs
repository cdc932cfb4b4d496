/*
 * Builds ASP.NET server controls from an array of FenmeroControl descriptions and lays them out on
 * a page. ModifyWindow styles the page body and sets m_bUsePosition from the device type and the
 * window's flow-layout setting. MakeForm reads that field, so ModifyWindow has to run first.
 * MakeForm creates one web control per description, stores it back in the description's control
 * field, and then places it in one of two ways. With absolute positioning, each control gets pixel
 * coordinates and goes straight into the placeholder. Otherwise, group boxes adopt the controls
 * inside their rectangles, each container's children get column and row numbers from their x and
 * y, and AddToTable builds one nested table per container, resolving colors and fonts by ID
 * against the session's lists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Image = System.Web.UI.WebControls.Image;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Fenmero.Structs;
using Fenmero;

namespace QUARARIX
{
	/// <summary>
	/// Keeps one piece of state, the layout mode chosen by ModifyWindow, so a single instance
	/// should serve one ModifyWindow/MakeForm pair.
	/// </summary>
	public class Form
	{
	    /// <summary>
	    /// Size of the container-ID array in FindTablePositions, so at most 100 distinct parent IDs
	    /// can be laid out. One more would index past the array's end and throw
	    /// IndexOutOfRangeException.
	    /// </summary>
	    private const int MAX_CONTAINERS = 100;
	    private const int XSPAN = 4; // The horizontal grey space between two controls
	    private const int YSPAN = 5; // The vertical gray space between 2 controls (assumed for a blank row)
	    private const double WFACT = 1.4; // Factor to increase all non groupbox control widths by
	    private const double CELLFACT = 1.6; // Factor to increase cell widths by
	    private const double HFACT = 2;  // Factor to increase all non groupbox control heights by (For PC Browsers)
	    private const double HFACT_PDA = 1.5;  // Factor to increase all non group box control heights by (For PocketPC Browsers)
	    /// <summary>
	    /// Also the height of one text row: a multiline box gets cy / 14 rows, and CheckSpace
	    /// inserts one blank spacer row per 14 units of vertical gap.
	    /// </summary>
	    private const int CYSPACE = 14;  // Y space between lower edge of ctrl and upper edge of first ctrl (lower)

	    /// <summary>
	    /// True means MakeForm positions controls absolutely in pixels; false means it builds
	    /// nested tables. Only ModifyWindow changes it, so without that call MakeForm always uses
	    /// tables.
	    /// </summary>
	    private bool m_bUsePosition;

		public Form()
		{
		    m_bUsePosition = false;
		}

	    /// <summary>
	    /// Splits a "part1,part2" string at its first comma and returns part 1 or part 2. The text
	    /// after the comma is kept whole, so "a,b,c" gives "b,c" for part 2.
	    /// </summary>
	    public static string SplitText(string sText, int nPart, int nDefPart)
	    {
	        int i = sText.IndexOf(',');
	        if (i < 0)
	        {
	            // With no comma, the whole text is treated as the default part. For "Home" with
	            // nDefPart 1, part 1 returns "Home" and part 2 returns "". Any pair other than
	            // (1,2) or (2,1) also returns the whole text.
	            if (!((nPart == 1 && nDefPart == 2) || (nPart == 2 && nDefPart == 1))) return sText;
	            return "";
	        }
	        if (nPart == 1) return sText.Substring(0, i);
	        else return sText.Substring(i + 1);
	    }

		/// <summary>
		/// Applies the window's background image, background color and onload script to the page
		/// body, then picks the layout mode. It returns true on every path.
		/// </summary>
		public bool ModifyWindow(HtmlControl theBody, WindowDesc w)
		{
		    // The session index selects this request's entry in Global.m_cCommon, which holds the
		    // session flags and the image-URL builder used below.
		    int   nSessionIndex = Global.GetSessionIndex();
		    
            if (w.sBkgImage.Length > 0)
            {
                // On small devices the image goes in as a CSS background-image style; otherwise as
                // the HTML background attribute. Both take the URL built by MakeImageURL.
                if (Global.m_cCommon[nSessionIndex].m_session.m_bSmallDevice)
                    theBody.Style.Add("background-image", Global.m_cCommon[nSessionIndex].m_gen.MakeImageURL(w.sBkgImage));
                else theBody.Attributes.Add("background", Global.m_cCommon[nSessionIndex].m_gen.MakeImageURL(w.sBkgImage));
            }
            if (w.nClrb != 0)
            {
                // A color ID that is not in the session's color list gives null, and the body then
                // keeps its default color.
                FenmeroColor c = FindColor(w.nClrb);
                if (c != null) 
                {
                    // Color.FromArgb gives a color whose Name is the ARGB hex string, e.g. red 16,
                    // green 32, blue 48 gives "ff102030". Dropping the first two characters
                    // removes the alpha and leaves "102030", prefixed with "#" for CSS. The
                    // bgColor attribute gets the same hex without "#".
                    theBody.Style.Add("background-color", "#" + System.Drawing.Color.FromArgb(c.red, c.green, c.blue).Name.Substring(2));
                    theBody.Attributes.Add("bgColor", System.Drawing.Color.FromArgb(c.red, c.green, c.blue).Name.Substring(2));
                }
            }
            // Small devices always get table layout. Other browsers get absolute positioning
            // unless the window asks for flow layout.
            if (Global.m_cCommon[nSessionIndex].m_session.m_bSmallDevice)
                m_bUsePosition = false;
            else
                m_bUsePosition = !w.bUseFlowLayout;

            string stype = "pc";
            if (Global.m_cCommon[nSessionIndex].m_session.m_bSmallDevice)
                stype = "pda";
            // The body's onload calls the page script InitialCheck with the session timeout and
            // "pc" or "pda", both quoted as strings.
            theBody.Attributes.Add("onload", "InitialCheck('" + Global.m_cCommon[nSessionIndex].m_session.GetSessionTimeOut() + "','" + stype + "');");
            return true;
		}
        
		/// <summary>
		/// Walks the descriptions in array order and creates a web control for each type. It stores
		/// the control in controls[i].control and may change the description's flags, spans and
		/// IDs. Types with no case keep whatever control they had. Afterwards it either positions
		/// each control absolutely or builds the table layout. It returns true in both modes.
		/// </summary>
		public bool MakeForm(PlaceHolder placeholder, uint dwDlgID, FenmeroControl[] controls, FenmeroGrid[] griddes)
		{
		    Label label;
		    HyperLink link;
		    LinkButton linkbut;
		    Literal literal;
		    TabControl tabs;
		    TextBox text;
		    HtmlInputFile file;
		    HyperLink linkpic;
		    Image pic;
		    PictureControl pictrl;
		    RadioButton radio;
		    CheckBox cbox;
		    Button pushbut;
		    HtmlButton htmlbut;
		    DatePick datepick;
		    DropDownList combo;
		    SelectList sellist;
		    ListBox listbox;
		    Control ctrl;
		    GroupBox gb;
		    FrameControl fctrl;
		    // Radio buttons that follow each other in the array share one GroupName. Any other
		    // control type resets this flag, so radio, radio, static, radio gives Group1, Group1,
		    // Group2.
		    bool bFirstRadioBtn = true;
		    string sGroupName = "";
		    int nGroupNo = 1;
		    int i;
		    bool bOldPosSetting = m_bUsePosition;
		    int nSessionIndex = Global.GetSessionIndex();
		    // The event handlers wired below live on the page, so the placeholder must sit on a
		    // MainForm page; otherwise this cast throws InvalidCastException.
		    MainForm mf = (MainForm)placeholder.Page;
            for(i=0;i<controls.Length;i++)
            {
                if (controls[i].nType != Fenmero.Controls.RADIOBUTTON)
                    bFirstRadioBtn = true;

                switch (controls[i].nType)
                {
                    case Fenmero.Controls.STATIC:
                        {
                            string sHy;
                            // A hyperlink static becomes a plain HyperLink unless it also carries
                            // KR_ZONE_VM_OBJ. In that case it becomes a control that posts back to
                            // the server.
                            if ((controls[i].dwFlags1 & Py.F_Hyper) == Py.F_Hyper)
                            {
                                if ((controls[i].dwFlags1 & Vm.KR_ZONE_VM_OBJ) != Vm.KR_ZONE_VM_OBJ)
                                {
                                    sHy = controls[i].sText;
                                    // A leading '@' is dropped before splitting, so
                                    // "@Help,help.htm" shows "Help" and links to "help.htm".
                                    if (sHy.Length > 0 && sHy[0]=='@') sHy = sHy.Substring(1);
                                    // F_HyperEx records that a HyperLink was made, and
                                    // SetAbsPosition tests it to choose between casting to
                                    // HyperLink and casting to LinkButton.
                                    controls[i].dwFlags1 |= Py.F_HyperEx;
                                    link = new HyperLink();
                                    link.Text = SplitText(sHy, 1, 1);
                                    link.NavigateUrl = SplitText(sHy, 2, 1);
                                    // With no comma in the text, SplitText gives an empty URL, and
                                    // the link gets the TextHyper class instead of a target.
                                    if (link.NavigateUrl.Length == 0) link.CssClass = "TextHyper"; // Hyper link that calls a VI and refreshes.
                                    if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP) link.TabIndex = -1;
                                    controls[i].control = link;
                                    link.ForeColor = GetColor(controls[i], true, link.ForeColor);
                                    link.BackColor = GetColor(controls[i], false, link.BackColor);
                                    HandleFont(controls[i], link.Font);
                                }
                                else
                                {
                                    if (Global.m_cCommon[nSessionIndex].m_session.m_bPhoneDevice)
                                    {
                                        label = new Label();
                                        uint curID = 0;
                                        string sCur = Global.m_cCommon[nSessionIndex].m_session.GetCurForm(ref curID);
                                        // Phone devices get a Label whose text is a raw anchor
                                        // back to quararix.aspx. It carries the current form,
                                        // link_click=true and the control ID as query values, so
                                        // the click comes back as a GET request rather than a
                                        // postback.
                                        label.Text = "<a href='quararix.aspx?dlg=" + sCur + "&link_click=true&ctrl=" + controls[i].nCtrlID + "'>" + controls[i].sText + "</a>";
                                        controls[i].control = label;
                                    }
                                    else
                                    {
                                        // Elsewhere a LinkButton posts back to
                                        // MainForm.ButtonX_Click. Its ID is "A" plus the control
                                        // ID, unlike the "KR" prefix used for most other controls.
                                        linkbut = new LinkButton();
                                        linkbut.Text = controls[i].sText;
                                        controls[i].control = linkbut;
                                        if ((controls[i].dwFlags1 & CtlPos.WS_TABSTOP) != CtlPos.WS_TABSTOP) linkbut.TabIndex = -1;
                                        linkbut.Click += new EventHandler(mf.ButtonX_Click);
                                        linkbut.ForeColor = GetColor(controls[i], true, linkbut.ForeColor);
                                        linkbut.BackColor = GetColor(controls[i], false, linkbut.BackColor);
                                        linkbut.ID = "A" + controls[i].nCtrlID.ToString();
                                        HandleFont(controls[i], linkbut.Font);
                                    }
                                }
                            }
                            else
                            {
                                // Data statics become a Literal, which writes its text into the
                                // page as is, with no font, color or alignment applied.
                                if ((controls[i].dwFlags1 & CtlPos.WS_DATA) == CtlPos.WS_DATA)
                                {
                                    literal = new Literal();
                                    literal.Text = controls[i].sText;
                                    controls[i].control = literal;
                                    literal.ID = string.Format("KR{0}", controls[i].nCtrlID);
                                }
                                else
                                {
                                    label = new Label();
                                    // Text that contains a '[' and, after it, a ']' shows only
                                    // what follows the ']', and the label is styled 3px wide. For
                                    // example, "[x]Name" shows "Name". The search for ']' starts
                                    // just after the '[', or at the start when there is no '['.
                                    int i1 = controls[i].sText.IndexOf('[');
                                    int i2 = controls[i].sText.IndexOf(']', i1 + 1);
                                    if (i1 != -1 && i2 != -1)
                                    {
                                        label.Text = controls[i].sText.Substring(i2 + 1);
                                        label.Style.Add("width", "3px");
                                    }
                                    else label.Text = controls[i].sText;
                                    controls[i].control = label;
                                    HandleFont(controls[i], label.Font);
                                    label.ForeColor = GetColor(controls[i], true, label.ForeColor);
                                    label.BackColor = GetColor(controls[i], false, label.BackColor);
                                    // BackColor alone is not always rendered, so a set background
                                    // is also written as a CSS background-color in the "#rrggbb"
                                    // form.
                                    if (!label.BackColor.IsEmpty)
                                    {
                                        label.Style["background-color"] = "#" + label.BackColor.Name.Substring(2);
                                    }
                                    // Only IDs below Generic.LCBASEID get an explicit "KR" ID;
                                    // higher IDs are left for ASP.NET to name.
                                    if (controls[i].nCtrlID < Generic.LCBASEID)
                                        label.ID = string.Format("KR{0}", controls[i].nCtrlID);
                                    if ((controls[i].dwFlags1 & Py.F_Right) == Py.F_Right)
                                        label.Style.Add("text-align", "right");
                                    if ((controls[i].dwFlags1 & Py.F_Center) == Py.F_Center)
                                        label.Style.Add("text-align", "center");
                                }
                            }
                            break;
                        }
                    case Fenmero.Controls.TAB:
                        // The tab control is created inside the placeholder by its own
                        // CreateControl. Hiding comes from WS_HIDE, and the selected tab from
                        // dwStateHigh.
                        tabs = new TabControl();
                        tabs.CreateControl(placeholder, controls[i].nCtrlID);
                        tabs.SetVisible((controls[i].dwFlags1 & Fenmero.CtlPos.WS_HIDE) == 0);
                        tabs.SetTabs(controls[i].sText);
                        tabs.SetCurSel(controls[i].dwStateHigh);
                        
                        // A span of 99 marks a full-width control. AddToTable gives its cell every
                        // remaining column, and the column-width searches skip it.
                        controls[i].nColSpan = 99; // IMPORTANT!! TAB FOR MOBILE CANNOT BE ANWHERE ELSE!!!
                        controls[i].control = tabs;
                        break;
                        
                    case Fenmero.Controls.EDIT:
                    case Fenmero.Controls.TEXT:
                        {
                            // Both a TextBox and a file input are created, and the F_AddFile flag
                            // decides which one becomes the control.
                            text = new TextBox();
                            file = new HtmlInputFile();
                            if ((controls[i].dwFlags1 & Py.F_AddFile) == Py.F_AddFile)
                            {
                                file.ID = string.Format("KR{0}", controls[i].nCtrlID);
                                // The file input's size comes from Size, which is cx / 7 as text,
                                // parsed back to an int.
                                file.Size = Int32.Parse(Size(controls[i].nType, controls[i].cx));
                                controls[i].control = file;
                            }
                            else
                            {
                                // The box gets its text without CR/LF characters. Its pixel width
                                // comes from Width, and its HTML size attribute from Size.
                                text.Text = Fenmero.MemOp.CvtAnsiToString.StripCRLF(controls[i].sText);
                                text.Width = Width(controls[i].nType, controls[i].cx);
                                text.Attributes.Add("size", Size(controls[i].nType, controls[i].cx));
                                text.CssClass = "edit";
                                HandleFont(controls[i], text.Font);
                                text.ForeColor = GetColor(controls[i], true, text.ForeColor);
                                text.BackColor = GetColor(controls[i], false, text.BackColor);
                                text.ID = string.Format("KR{0}", controls[i].nCtrlID);
                                // Read-only boxes switch from the "edit" CSS class to "editro".
                                if ((controls[i].dwFlags1 & Py.F_RdOnly) == Py.F_RdOnly)
                                {
                                    text.ReadOnly = true;
                                    text.CssClass = "editro";
                                }
                                if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP) text.TabIndex = -1;
                                // Multiline TEXT boxes take their height from cy and get one row
                                // per CYSPACE units. For example, cy 70 gives 5 rows.
                                if (controls[i].nType == Fenmero.Controls.TEXT)
                                {
                                    text.TextMode = TextBoxMode.MultiLine;
                                    text.Height = controls[i].cy;
                                    text.Rows = controls[i].cy / CYSPACE;
                                }
                                // This test comes after the multiline setting, so a TEXT box that
                                // also has F_Password ends up as a single-line password box.
                                if ((controls[i].dwFlags1 & Py.F_Password) == Py.F_Password) text.TextMode = TextBoxMode.Password;
                                // With F_Change, every edit posts the page back to
                                // MainForm.TextChanged.
                                if ((controls[i].dwFlags1 & Py.F_Change) == Py.F_Change)
                                {
                                    text.AutoPostBack = true;
                                    text.TextChanged += new EventHandler(mf.TextChanged);
                                }
                                controls[i].control = text;
                                // GetCookie is called only after .control holds the new box, and
                                // the same order is kept for checkboxes and date pickers.
                                Exec.GetCookie(controls[i]);
                            }
                            break;
                        }
                    case Fenmero.Controls.IMAGE:
                        // A hyperlinked image uses the text before the comma as the image name,
                        // turned into a URL by MakeImageURL, and the text after it as the link
                        // target.
                        if ((controls[i].dwFlags1 & Py.F_Hyper) == Py.F_Hyper)
                        {
                            linkpic = new HyperLink();
                            linkpic.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(SplitText(
                                controls[i].sText, 1, 1));
                            linkpic.NavigateUrl = SplitText(controls[i].sText, 2, 1);
                            controls[i].control = linkpic;
                            if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP) linkpic.TabIndex = -1;
                            linkpic.ID = string.Format("KR{0}", controls[i].nCtrlID);
                        }
                        else
                        {
                            pic = new Image();
                            // A plain image uses the same first part for its source and the second
                            // part as alternate text.
                            pic.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(SplitText(controls[i].sText, 1, 1));
                            pic.AlternateText = SplitText(controls[i].sText, 2, 1);
                            // Without F_AutoSize the image keeps its natural size; with it, cx and
                            // cy are scaled by Width and Height.
                            if ((controls[i].dwFlags1 & Py.F_AutoSize) == Py.F_AutoSize) // Available in v6.21
                            {
                                  pic.Width = Width(controls[i].nType, controls[i].cx);
                                  pic.Height = Height(controls[i].nType, controls[i].cy);
                            }
                            pic.ID = string.Format("KR{0}", controls[i].nCtrlID);
                            if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP) pic.TabIndex = -1;
                            controls[i].control = pic;
                        }
                        break;
                    case Fenmero.Controls.DIB:
                        // The picture control is created inside the placeholder and sized through
                        // Width and Height. Three flag tests pass the flat, two-state and centered
                        // settings.
                        pictrl = new PictureControl();
                        pictrl.CreateControl(placeholder, controls[i].nCtrlID,
                            Width(controls[i].nType, controls[i].cx), Height(controls[i].nType, controls[i].cy),
                            (controls[i].dwFlags1 & Generic.FLAGS_FLATBTN) == Generic.FLAGS_FLATBTN,
                            (controls[i].dwFlags1 & Generic.FLAGS_2STATE) == Generic.FLAGS_2STATE,
                            (controls[i].dwFlags1 & Py.F_Center) == Py.F_Center);
                        pictrl.SetText(controls[i].sText);
                        pictrl.Enabled = true;
                        pictrl.ForeColor = GetColor(controls[i], true, pictrl.ForeColor);
                        pictrl.BackColor = GetColor(controls[i], false, pictrl.BackColor);
                        HandleFont(controls[i], pictrl.Font);
                        pictrl.ID = string.Format("PC{0}", controls[i].nCtrlID);
                        // A picture with empty text is also taken out of the tab order, even when
                        // WS_TABSTOP is set.
                        if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP ||
                            controls[i].sText == "") pictrl.TabIndex = -1;
                        controls[i].control = pictrl;
                        break;
                    case Fenmero.Controls.RADIOBUTTON:
                        radio = new RadioButton();
                        if (bFirstRadioBtn)
                        {
                            bFirstRadioBtn = false;
                            sGroupName = string.Format("Group{0}",nGroupNo++);
                        }
                        radio.GroupName = sGroupName;
                        radio.Text = controls[i].sText;
                        radio.Width = Width(controls[i].nType, controls[i].cx);
                        radio.ForeColor = GetColor(controls[i], true, radio.ForeColor);
                        radio.BackColor = GetColor(controls[i], false, radio.BackColor);
                        radio.ID = string.Format("KR{0}", controls[i].nCtrlID);
                        HandleFont(controls[i], radio.Font);
                        // F_Right puts the label text to the right of the button; otherwise it is
                        // on the left.
                        if ((controls[i].dwFlags1 & Py.F_Right) == Py.F_Right)
                            radio.TextAlign = TextAlign.Right;
                        else
                            radio.TextAlign = TextAlign.Left;
                        if ((controls[i].dwFlags1 & CtlPos.WS_TABSTOP) != CtlPos.WS_TABSTOP) radio.TabIndex = -1;
                        if ((controls[i].dwFlags1 & Py.F_Change) == Py.F_Change)
                        {
                            radio.AutoPostBack = true;
                            radio.CheckedChanged += new EventHandler(mf.CheckBox_CheckedChanged);
                        }
                        controls[i].control = radio;
                        break;
                    case Fenmero.Controls.CHECKBOX:
                        cbox = new CheckBox();
                        // Checkbox and push-button captions go through StripAnd before display.
                        cbox.Text = Fenmero.MemOp.CvtAnsiToString.StripAnd(controls[i].sText);
                        cbox.Width = Width(controls[i].nType, controls[i].cx);
                        HandleFont(controls[i], cbox.Font);
                        if ((controls[i].dwFlags1 & Py.F_Right) == Py.F_Right)
                            cbox.TextAlign = TextAlign.Right;
                        else
                            cbox.TextAlign = TextAlign.Left;
                        if ((controls[i].dwFlags1 & CtlPos.WS_TABSTOP) != CtlPos.WS_TABSTOP) cbox.TabIndex = -1;
                        // With F_Change, a click on the box posts back to
                        // MainForm.CheckBox_CheckedChanged, the same handler radio buttons use.
                        if ((controls[i].dwFlags1 & Py.F_Change) == Py.F_Change)
                        {
                            cbox.AutoPostBack = true;
                            cbox.CheckedChanged += new EventHandler(mf.CheckBox_CheckedChanged);
                        }
                        cbox.ForeColor = GetColor(controls[i], true, cbox.ForeColor);
                        cbox.BackColor = GetColor(controls[i], false, cbox.BackColor);
                        cbox.ID = string.Format("KR{0}", controls[i].nCtrlID);
                        controls[i].control = cbox;
                        Exec.GetCookie(controls[i]);
                        break;
                    case Fenmero.Controls.PUSHBUTTON:
                        pushbut = new Button();
                        htmlbut = new HtmlButton();
                        // With F_HtmlBtns an ASP.NET Button is made that posts back to
                        // ButtonX_Click; otherwise an HtmlButton that only shows its caption and
                        // has no server click handler here.
                        if ((controls[i].dwFlags1 & Py.F_HtmlBtns) == Py.F_HtmlBtns)
                        { 
                            pushbut.Text = Fenmero.MemOp.CvtAnsiToString.StripAnd(controls[i].sText);
                            pushbut.Width = Width(controls[i].nType, controls[i].cx);
                            if ((controls[i].dwFlags1 & Fenmero.CtlPos.WS_TABSTOP) != Fenmero.CtlPos.WS_TABSTOP) pushbut.TabIndex = -1;
                            pushbut.CssClass = "pushbtn";
                            pushbut.ForeColor = GetColor(controls[i], true, pushbut.ForeColor);
                            pushbut.BackColor = GetColor(controls[i], false, pushbut.BackColor);
                            //setting the following conrol as hidden
                            if(pushbut.Text.StartsWith("FrameCmd"))
                            pushbut.Style.Add("visibility","hidden");
                            HandleFont(controls[i], pushbut.Font);
                            pushbut.Click += new EventHandler(mf.ButtonX_Click);  // Add this line to get detection of push button
                            pushbut.ID = string.Format("KR{0}", controls[i].nCtrlID);
                            controls[i].control = pushbut;
                        }
                        else
                        {
                            htmlbut.InnerText = Fenmero.MemOp.CvtAnsiToString.StripAnd(controls[i].sText);
                            htmlbut.ID = string.Format("KR{0}", controls[i].nCtrlID);
                            controls[i].control = htmlbut;
                        }
                        break;
                    case Fenmero.Controls.DATE:
                        // The date picker builds itself from the control ID and the scaled width,
                        // and has no font or color settings here.
                        datepick = new DatePick();
                        datepick.CreateControl(controls[i].nCtrlID, Width(controls[i].nType, controls[i].cx));
                        controls[i].control = datepick;
                        Exec.GetCookie(controls[i]);
                        break;
                    case Fenmero.Controls.COMBO:
                    case Fenmero.Controls.DROPBOX:
                        combo = new DropDownList();
                        // In absolute mode the width is set later by SetAbsPosition as a CSS
                        // style, so the Width property is only set for table layout.
                        if (!m_bUsePosition) combo.Width = Width(controls[i].nType, controls[i].cx);
                        // WS_GROUP on a combo or list makes a selection change post back to
                        // MainForm.List_SelectedIndexChanged.
                        if ((controls[i].dwFlags1 & CtlPos.WS_GROUP) == CtlPos.WS_GROUP)
                        {
                            combo.AutoPostBack = true;
                            combo.SelectedIndexChanged += new EventHandler(mf.List_SelectedIndexChanged);
                        }
                        if ((controls[i].dwFlags1 & CtlPos.WS_TABSTOP) != CtlPos.WS_TABSTOP) combo.TabIndex = -1;
                        combo.ForeColor = GetColor(controls[i], true, combo.ForeColor);
                        combo.BackColor = GetColor(controls[i], false, combo.BackColor);
                        HandleFont(controls[i], combo.Font);
                        combo.ID = string.Format("KR{0}", controls[i].nCtrlID);
                        controls[i].control = combo;
                        break;
                    case Fenmero.Controls.SELECTLIST:
                        sellist = new SelectList();
                        listbox = new ListBox();
                        controls[i].dwFlags1 |= CtlPos.WS_BORDER; // Select lists have borders by default
                        if ((controls[i].dwFlags1 & CtlPos.WS_BORDER) == CtlPos.WS_BORDER)
                        {
                            // The select list is created inside the placeholder by its own
                            // CreateControl, then given colors and font.
                            sellist.CreateControl(placeholder, controls[i].nCtrlID);
                            controls[i].control = sellist;
                            sellist.ForeColor = GetColor(controls[i], true, sellist.ForeColor);
                            sellist.BackColor = GetColor(controls[i], false, sellist.BackColor);
                            HandleFont(controls[i], sellist.Font);
                        }
                        else
                        {
                            listbox.Width = Width(controls[i].nType, controls[i].cx);
                            if ((controls[i].dwFlags1 & CtlPos.WS_GROUP) == CtlPos.WS_GROUP)
                            {
                                listbox.AutoPostBack = true;
                                listbox.SelectedIndexChanged += new EventHandler(mf.List_SelectedIndexChanged);
                            }
                            if ((controls[i].dwFlags1 & CtlPos.WS_TABSTOP) != CtlPos.WS_TABSTOP) listbox.TabIndex = -1;
                            listbox.ForeColor = GetColor(controls[i], true, listbox.ForeColor);
                            listbox.BackColor = GetColor(controls[i], false, listbox.BackColor);
                            HandleFont(controls[i], listbox.Font);
                            listbox.ID = string.Format("KR{0}", controls[i].nCtrlID);
                            controls[i].control = listbox;
                        }
                        break;
                    case Fenmero.Controls.GRID:
                        ctrl = new Control();
                        if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice) // Phone device
                        {
                            // Phones load the ListControlMob user control, other browsers
                            // ListControl. Both get the grid description and are shown with cy /
                            // 16 visible rows, so cy 160 shows 10 rows.
                            ctrl = mf.LoadControl(@"ListControlMob.ascx");
                            ((ListControlMob)ctrl).CreateControl(placeholder, dwDlgID, controls[i].nCtrlID, griddes, controls[i].dwFlags1);
                            ((ListControlMob)ctrl).SetDisplayRows(controls[i].cy / 16);
                        }
                        else
                        {
                            ctrl = mf.LoadControl(@"ListControl.ascx");
                            ((ListControl)ctrl).CreateControl(placeholder, dwDlgID, controls[i].nCtrlID, griddes, controls[i].dwFlags1);
                            ((ListControl)ctrl).SetDisplayRows(controls[i].cy / 16);
                        }
                        // Grids use the "LC" ID prefix.
                        ctrl.ID = string.Format("LC{0}", controls[i].nCtrlID);
                        controls[i].control = ctrl;
                        break;
                    case Fenmero.Controls.GROUP:
                        // AddToTable later casts this control to Table and fills it as the group's
                        // own table, so the group box is both a cell's content and its children's
                        // container.
                        gb = new GroupBox();
                        gb.CreateControl(controls[i].nCtrlID);
                        controls[i].control = gb;
                        controls[i].nColSpan = 99;
                        break;
                    case Fenmero.Controls.INLINEFRAME:
                    case Fenmero.Controls.FRAME:
                        fctrl = new FrameControl();
                        // The bool passed to CreateControl is true only for FRAME, not for
                        // INLINEFRAME.
                        fctrl.CreateControl(controls[i].nCtrlID, (controls[i].nType == Fenmero.Controls.FRAME));
                        controls[i].control = fctrl;
                        // On phones a frame takes the full width of its cell; elsewhere its scaled
                        // width.
                        if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
                            fctrl.Style["width"] = "100%";
                        else
                            fctrl.Width = Width(controls[i].nType, controls[i].cx);
                        break;
                    case Fenmero.Controls.TABPAGE:
                        // A tab page is an empty PlaceHolder. AddToTable gives it its own nested
                        // table only when it has visible children.
                        controls[i].control = new PlaceHolder();
                        if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
                            controls[i].nColSpan = 99; // IMPORTANT!! ALTHOUGH SIZED 0,0 SPAN! FREES UP TABLE POS!!!
                        break;
                }
                // These settings apply to every control made above.
                if (controls[i].control != null)
                {
                    // WS_TABNEXTLINE and WS_DATANEXTLINE force a full-width cell and a row span of
                    // 99.
                    if ((controls[i].dwFlags1 & CtlPos.WS_TABNEXTLINE) == CtlPos.WS_TABNEXTLINE)
                        controls[i].nColSpan = 99;
                    if ((controls[i].dwFlags1 & CtlPos.WS_DATANEXTLINE) == CtlPos.WS_DATANEXTLINE)
                        controls[i].nRowSpan = 99;
                    
                    // View state is turned off on every control created here.
                    controls[i].control.EnableViewState = false;
                    // Hidden controls are still created and still placed, but rendered invisible.
                    controls[i].control.Visible = (controls[i].dwFlags1 & Fenmero.CtlPos.WS_HIDE) != Fenmero.CtlPos.WS_HIDE;
    
                    // In absolute mode each control is positioned as soon as it is made and added
                    // directly to the placeholder, so no tables are built.
                    if (m_bUsePosition)
                    {
                        SetAbsPosition(controls, i);
                        placeholder.Controls.Add(controls[i].control);
                    }
                }
		    } // End of for each control

		    // Table mode: group boxes first take over the controls inside them by changing
		    // nParentID. Rows and columns are then assigned per parent, and the tables are built
		    // from the root container 0 down.
		    if (!m_bUsePosition)
		    {
		        // Work out groupbox rectangles
		        FindGroupBoxRects(controls);
		        FindTablePositions(controls);
                AddToTable(placeholder, controls, 0);
		    }
		    return true;
		}

        /// <summary>
        /// Scales a width from form units to pixels: 1.6 for table cells (nType -1), 1.4 for
        /// everything else. For example, cx 100 gives 160 for a cell or 140 for a control,
        /// truncated to an int.
        /// </summary>
        int Width(int nType, int cx)
        {
            if (nType == -1) return (int)(cx*CELLFACT);
            return (int)(cx*WFACT);
        }

        /// <summary>
        /// Scales a height to pixels: 1.5 on small devices that are not phones, otherwise 2. For
        /// example, cy 20 gives 30 or 40.
        /// </summary>
        int Height(int nType, int cy)
        {
            if (!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice &&
                Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice) return (int)(cy*HFACT_PDA);
            return (int)(cy*HFACT);
        }

        /// <summary>
        /// Gives a character count for HTML size attributes as cx / 7 in integer division, so cx 70
        /// gives "10" and cx 6 gives "0".
        /// </summary>
        string Size(int nType, int cx)
        {
            string sSize = "5";
            sSize = (cx/7).ToString();
            return sSize;
        }

        /// <summary>
        /// Returns the array index of the leftmost visible child of the container that has no
        /// column yet, or -1 when none is left. The column loop in FindTablePositionsX stops on
        /// that -1.
        /// </summary>
        int FindLeftMost(FenmeroControl[] controls, uint nContainerID)
        {
            int i;
            int leftIdx = -1;
            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], (int)nContainerID, false) && controls[i].nTableCell == 0 &&
                    (controls[i].dwFlags1&Fenmero.CtlPos.WS_HIDE) == 0)
                {
                    if (leftIdx == -1)
                    {
                        leftIdx = i;
                    }
                    // Only a strictly smaller x replaces the current pick, so of two controls at
                    // the same x the earlier one in the array wins.
                    if (controls[i].x < controls[leftIdx].x) leftIdx = i;
                }
            }
            return leftIdx;
        }

        /// <summary>
        /// Among the container's unassigned, visible, non-full-width children whose x is within
        /// XSPAN of nXVal, returns the one with the largest cx. Ties go to the later one, and -1
        /// means none qualified.
        /// </summary>
        int FindWidest(FenmeroControl[] controls, uint nContainerID, int nXVal)
        {
            int widestIdx = -1;
            int maxWidth = 0;
            int i;
            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], (int)nContainerID, false) && controls[i].nColSpan != 99)
                {
                    if (controls[i].x < (nXVal + XSPAN) && controls[i].cx >= maxWidth && controls[i].nTableCell==0 &&
                        (controls[i].dwFlags1 & Fenmero.CtlPos.WS_HIDE) == 0)
                    {
                        widestIdx = i;
                        maxWidth = controls[i].cx;
                    }
                }
            }
            return widestIdx;
        }

        /// <summary>
        /// Returns the index of the child with the smallest y that has no row yet, or -1 when all
        /// have one. Hidden controls are included, and on equal y the later one wins because of the
        /// &lt;= test.
        /// </summary>
        int FindTopMost(FenmeroControl[] controls, uint nContainerID)
        {
            int i;
            int topIdx = -1;
            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], (int)nContainerID, false) && controls[i].nTableRow == 0)
                {
                    if (topIdx == -1)
                    {
                        topIdx = i;
                    }
                    if (controls[i].y <= controls[topIdx].y) topIdx = i;
                }
            }
            return topIdx;
        }

        /// <summary>
        /// Numbers one container's children into table columns and rows, both starting at 1. Each
        /// column pass takes the leftmost unassigned control, sets a band width from the widest
        /// control starting near it, and gives that column to every unassigned child whose x lies
        /// within half that width.
        /// </summary>
        void FindTablePositionsX(FenmeroControl[] controls, uint nContainerID)
        {
            int leftIdx;
            int widestIdx;
            short nCol = 1;
            short nRow = 1;
            int cx, cy;
            int i;
            
            while ((leftIdx = FindLeftMost(controls, nContainerID)) >= 0) // Loop until no control is left
            {
                widestIdx = FindWidest(controls, nContainerID, controls[leftIdx].x);
                // Because the leftmost control itself passes FindWidest's tests unless it spans
                // 99, -1 only occurs for a full-width control. That control then gets a band of 8,
                // so its column reaches just x + 4.
                if (widestIdx >= 0) cx = controls[widestIdx].cx;
                else 
                {
                    if (controls[leftIdx].nColSpan == 99) cx = 8; else cx = controls[leftIdx].cx;
                }
                for (i = 0; i < controls.Length; i++)
                {
                    if (IsParent(controls[i], (int)nContainerID, false))
                    {
                       // Example: leftmost x is 10 and the widest control starting near it has cx
                       // 80, so every unassigned child with x up to 50 goes into this column.
                       // Hidden children are assigned here only when they fall inside a band that
                       // a visible control opened; otherwise they keep 0 and never match a cell.
                       if (controls[i].nTableCell == 0 && (controls[i].x <= (controls[leftIdx].x + cx/2)))
                            controls[i].nTableCell = nCol;
                    }
                }
                nCol++;
            }
            // Rows work the same way but with a fixed band below the topmost unassigned child. For
            // example, top y 20 puts every unassigned child with y up to 25 in this row.
            while ((leftIdx = FindTopMost(controls, nContainerID)) >= 0) // Loop until no control is left
            {
                cy = YSPAN; // Min Row Height
                // A frame at the top of a row narrows the band to 2, so only controls almost level
                // with it share its row.
                if (controls[leftIdx].nType == Fenmero.Controls.INLINEFRAME || controls[leftIdx].nType == Fenmero.Controls.FRAME) cy = 2;
                for (i = 0; i < controls.Length; i++)
                {
                    if (IsParent(controls[i], (int)nContainerID, false))
                    {
                        if (controls[i].nTableRow == 0 && (controls[i].y <= (controls[leftIdx].y + cy)))
                            controls[i].nTableRow = nRow;
                    }
                }
                nRow++;
            }
        }

        /// <summary>
        /// Makes every control whose top-left corner lies inside a group box's rectangle (edges
        /// included) a child of that group. Only controls with the same current parent as the group
        /// are tested, so a nested group and its contents move down a level together.
        /// </summary>
        void FindGroupBoxRects(FenmeroControl[] controls)
        {
            int i, j;
            for (i = 0; i < controls.Length; i++)
            {
                if (controls[i].nType == Fenmero.Controls.GROUP)
                {
                    for (j = 0; j < controls.Length; j++)
                    {
                        if (i != j && controls[i].nParentID == controls[j].nParentID)
                        {
                            if (controls[j].x >= controls[i].x && controls[j].x <= (controls[i].x + controls[i].cx) &&
                                controls[j].y >= controls[i].y && controls[j].y <= (controls[i].y + controls[i].cy))
                                controls[j].nParentID = (uint)controls[i].nCtrlID;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs FindTablePositionsX once for each distinct parent ID, in the order the parents
        /// first appear in the array. This must come after FindGroupBoxRects so that group boxes
        /// count as parents.
        /// </summary>
        void FindTablePositions(FenmeroControl[] controls)
        {
            int i,j;
            bool bDone;
            uint[] IDs = new uint[MAX_CONTAINERS];
            int nContainers = 0;
            for (i=0;i<controls.Length;i++)
            {
                bDone = false;
                for (j = 0; j < nContainers; j++)
                {
                    if (IDs[j] == controls[i].nParentID) bDone = true;
                }
                if (!bDone)
                {
                    IDs[nContainers] = controls[i].nParentID;
                    FindTablePositionsX(controls, IDs[nContainers]);
                    nContainers++;
                }
            }
        }

        bool TableWidthEven(FenmeroControl[] controls, int nContainerID)
        {
            int width = -1;
            int nGood = 0;
            int i;
            for (i = 0; i < controls.Length && nGood >= 0; i++)
            {
                if (IsParent(controls[i], nContainerID, false) &&
                   (controls[i].dwFlags1 & Fenmero.CtlPos.WS_HIDE) == 0 &&
                   controls[i].nColSpan != 99) // Ignore and colspan = 99 = Tab control!
                {
                    if (width == -1) width = controls[i].cx;
                    if (controls[i].cx == width) nGood++;
                    else nGood = -1;
                }
            }
            if (nGood <= 0) return false;
            return true;
        }

        /// <summary>
        /// Returns the largest cx among the container's visible, non-full-width children in column
        /// nCol, or -1 when there are none. AddToTable turns this into the cell's pixel width.
        /// </summary>
        int FindTableWidth(FenmeroControl[] controls, int nContainerID, int nCol)
        {
            int width = -1;
            int i;
            for (i=0;i<controls.Length;i++)
            {
                if (IsParent(controls[i], nContainerID, false) && controls[i].nTableCell == nCol &&
                   (controls[i].dwFlags1&Fenmero.CtlPos.WS_HIDE)==0 &&
                   controls[i].nColSpan != 99) // Ignore and colspan = 99 = Tab control!
                {
                    if (controls[i].cx > width) width = controls[i].cx;
                }
            }
            return width;
        }

        /// <summary>
        /// Reports the highest row and column numbers among the container's children, hidden ones
        /// included. These become the table's dimensions, and both are 0 when the container has no
        /// children.
        /// </summary>
        void GetRowsCols(FenmeroControl[] controls, int nContainerID, ref int nRows, ref int nCols)
        {
            int maxRow = 0;
            int maxCol = 0;
            int i;
            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], nContainerID, false))
                {
                    if (controls[i].nTableRow > maxRow) maxRow = controls[i].nTableRow;
                    if (controls[i].nTableCell > maxCol) maxCol = controls[i].nTableCell;
                }
            }
            nRows = maxRow;
            nCols = maxCol;
        }

        /// <summary>
        /// Inserts blank rows before row nRow when the vertical gap above it is large, so that
        /// empty form space survives in the table layout.
        /// </summary>
        void CheckSpace(Table tab, FenmeroControl[] controls, int nContainerID, int nRow)
        {
            TableRow row;
            TableCell cell;
            int i;
            int nSpaceRows = 0;
            int mintop = 0, maxbottom = 0;
            int grpTop = 0;
            FenmeroControl grp = null;

            // Find the container (group box or tab) and its y coordinate
            for (i = 0; i < controls.Length; i++)
            {
                // The container's own y, or 14 for a tab, is subtracted from the gap. In the first
                // row this removes the distance between the form top and the container.
                if (controls[i].nCtrlID == nContainerID)
                {
                    grp = controls[i];
                    if (controls[i].nType == Fenmero.Controls.GROUP) grpTop = controls[i].y;
                    if (controls[i].nType == Fenmero.Controls.TAB) grpTop = CYSPACE; // Continue as though group box where told above
                }
            }
            // Find largest control y in this row (nRow) and find maximum y + height in row above (nRow-1)
            for (i = 0; i < controls.Length; i++)
            {
                if(IsParent(controls[i], nContainerID, false))
                {
                    // maxbottom is the lowest bottom edge in the row above and mintop the largest
                    // top in this row. For row 1 no child has row 0, so maxbottom stays 0.
                    if (controls[i].nTableRow == nRow - 1)
                        if (controls[i].y + controls[i].cy > maxbottom) maxbottom = controls[i].y + controls[i].cy;
                    if (controls[i].nTableRow == nRow)
                        if (controls[i].y > mintop) mintop = controls[i].y;
                }
            }
            if ((mintop - maxbottom) >= CYSPACE)
            {
                // Example: a group at y 30 whose first row starts at y 60 gives a gap of 60, and
                // (60 - 30) / 14 = 2 spacer rows. A result of 0 or less adds none.
                nSpaceRows = (mintop - maxbottom - grpTop) / CYSPACE; // Calculate as though group box in solution.
            }
            // Now create empty cells for extra spacing.
            int j;
            for (j = 0; j < nSpaceRows; j++)
            {
                row = new TableRow();
                cell = new TableCell();
                row.Cells.Add(cell);
                cell.Text = "&nbsp;";
                // Spacer rows are also recorded in the container's spc_rows list, like the real
                // rows AddToTable adds. When no control has the container's ID, as for the root 0,
                // they are only added to the table.
                if (grp != null)
                {
                    AddTableRow(controls, Array.IndexOf(controls, grp), row); // We've got a row in the group box, (either tab or group box)
                }
                tab.Rows.Add(row);
            }
        }

        /// <summary>
        /// True when ctrl's parent ID equals nContainerID. With bTestVisible set, hidden controls
        /// are excluded; a null ctrl gives false.
        /// </summary>
        bool IsParent(FenmeroControl ctrl, int nContainerID, bool bTestVisible)
        {
            if (ctrl != null)
            {
                if (ctrl.nParentID == nContainerID)
                {
                    if (bTestVisible && (ctrl.dwFlags1 & Fenmero.CtlPos.WS_HIDE) == Fenmero.CtlPos.WS_HIDE) return false;
                    return true;
                }
            }
            return false;
        }

        int SetParentSpan(FenmeroControl[] controls, int iSlot, int nCnt)
        {
            int iLast = 0;
            int iCtrlID;
            if (controls[iSlot].nParentID != 0)
            {
                iCtrlID = FindCtrlID(controls, (int)controls[iSlot].nParentID);
                if (iCtrlID != -1) // if we found a group box
                {
                    
                }
            }
            return iLast;
        }

        /// <summary>
        /// Counts the visible direct children of nCtrlID. AddToTable uses this to skip nested
        /// tables for tab pages with nothing visible.
        /// </summary>
        int ChildCount(FenmeroControl[] controls, int nCtrlID)
        {
            int i;
            int nCnt = 0;
            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], nCtrlID, true)) nCnt++;
            }
            return nCnt;
        }

        /// <summary>
        /// Sets the table's padding and spacing and, on phones, its width: the session's phone
        /// width in pixels for the root, 100% with no spacing for nested tables. For a container it
        /// also sets the ID "CONT" plus the container ID, keeps the table in the container's
        /// description, and copies the container's background color.
        /// </summary>
        void TableSettings(Control parCtrl, Table tab, FenmeroControl[] controls, int nContainerID)
        {
            tab.CellPadding = 0;
            tab.CellSpacing = 1;
            
            if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
            {
                tab.CellPadding = 0;
                if (nContainerID == 0)
                {
                    string sWidth = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_nPhoneWidth.ToString() + "px";
                    tab.Style.Add("width", sWidth);
                    tab.CellSpacing = 1;
                }
                else
                {
                    tab.Style.Add("width", "100%");
                    tab.CellSpacing = 0;
                }
            }
            int i;
            for (i = 0; i < controls.Length; i++)
            {
                if (controls[i].nCtrlID == nContainerID)
                {
                    tab.ID = string.Format("CONT{0}", controls[i].nCtrlID);
                    controls[i].table = tab;
                    if(controls[i].nClrb != 0)
                    {
                        // For a container, parCtrl is the cell AddToTable created for it, which is
                        // why it can be cast to TableCell here.
                        TableCell tabCell  = (TableCell)parCtrl;
                        tab.BackColor = GetColor(controls[i], false, tab.BackColor);
                        tabCell.BackColor = GetColor(controls[i], false, tab.BackColor);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// When the container's children all start more than XSPAN from its left edge, a leading
        /// empty cell of that scaled width is inserted in every row, spacer rows included. For
        /// example, a smallest x of 20 gives a 28px cell. 999999 marks a container with no
        /// children.
        /// </summary>
        void CheckLeadingColSpace(Table tab, FenmeroControl[] controls, int nContainerID)
        {
            TableRow row;
            TableCell cell;
            int i;
            int width = 0;
            int mainleft = 999999;

            for (i = 0; i < controls.Length; i++)
            {
                if (IsParent(controls[i], nContainerID, false))
                {
                    if (controls[i].x < mainleft)
                    {
                        mainleft = controls[i].x;
                    }
                }
            }
            if (mainleft > XSPAN && mainleft != 999999)
            {
                width = Width(Fenmero.Controls.STATIC, mainleft);
                for (i = 0; i < tab.Rows.Count; i++)
                {
                    row = tab.Rows[i];
                    cell = new TableCell();
                    cell.Style["width"] = string.Format("{0}px", width);
                    row.Cells.AddAt(0, cell);
                }
            }
        }

        /// <summary>
        /// Appends a row to the control's spc_rows by copying into an array one longer, creating a
        /// one-element array when the list is null.
        /// </summary>
        void AddTableRow(FenmeroControl[] controls, int iSlot, TableRow row)
        {
            TableRow[] rows;
            int i;
            if( controls[iSlot].spc_rows == null ) rows = new TableRow[1];
            else
            {
                rows = new TableRow[controls[iSlot].spc_rows.Length+1];
                for (i = 0; i < controls[iSlot].spc_rows.Length; i++)
                {
                    rows[i] = controls[iSlot].spc_rows[i];
                }
            }
            rows[rows.Length-1] = row;
            controls[iSlot].spc_rows = rows;
        }

        /// <summary>
        /// Builds the table for one container and adds it to parCtrl, recursing into tabs, groups
        /// and non-empty tab pages. It walks the table row by row and column by column: spacer rows
        /// come before each row, and all children whose row and column numbers match a cell go into
        /// that cell.
        /// </summary>
        void AddToTable(Control parCtrl, FenmeroControl[] controls, int nContainerID)
        {
            Table tab;
            TableRow row;
            TableCell cell;
            int i,j;
            int nRows = 0;
            int nCols = 0;
            int k;
            int iContainerSlot = -1;
            int nSessionIndex = Global.GetSessionIndex();
            tab = new Table();

            // Check to see if this is a group or tab box
            for (i = 0; i < controls.Length; i++)
            {
                if (controls[i].nCtrlID == nContainerID)
                {
                    iContainerSlot = i;
                    // A group box's own control is cast to Table and filled directly. Tabs, tab
                    // pages and the root 0 get a new Table instead.
                    if(controls[i].nType==Fenmero.Controls.GROUP) tab = (Table)controls[i].control; // GROUPBOX
                    break;
                }
            }

            // Get's and sets up the controls to render themselves as they should
            TableSettings(parCtrl, tab, controls, nContainerID);

            // Find rows & cols
            GetRowsCols(controls, nContainerID, ref nRows, ref nCols);
            // Loop through one row 
            for (i = 0; i < nRows; i++)
            {
                // CheckSpace runs before the row is added, so its blank rows sit above it.
                CheckSpace(tab, controls, nContainerID, i + 1);
                row = new TableRow();
                // Each real row is also recorded on the container's description, in the order it
                // is added.
                if (iContainerSlot != -1) AddTableRow(controls, iContainerSlot, row);
                tab.Rows.Add(row);
                // For each rows do cells
                for (j = 0; j < nCols; j++)
                {
                    cell = new TableCell();
                    row.Cells.Add(cell);
                    // Foreach row look to find all controls contained in container and add appropriate controls
                    bool bSpecialStaticFix = false;
                    // Several controls can share a row and column number, and they are all added
                    // to the same cell in array order.
                    for (k = 0; k < controls.Length; k++)
                    {
                        if (IsParent(controls[k], nContainerID, false) && controls[k].nTableCell == (j + 1) &&
                            controls[k].nTableRow == (i + 1))
                        {
                            if (controls[k].control != null)
                            {
                                cell.Controls.Add(controls[k].control);
                                // A colored control colors its cell only when visible, but any
                                // colored control keeps a reference to its cell.
                                if (controls[k].nClrb != 0)
                                {
                                    if ((controls[k].dwFlags1 & CtlPos.WS_HIDE) == 0)
                                        cell.BackColor = GetColor(controls[k], false, cell.BackColor);
                                    controls[k].cell = cell;
                                }
                                // A row span of 99 comes from WS_DATANEXTLINE and is passed to the
                                // cell unchanged.
                                if (controls[k].nRowSpan > 0) cell.RowSpan = controls[k].nRowSpan;
                                // Any column span marks a full-width control, whose cell spans
                                // every column from here to the end. For example, 4 columns with
                                // this cell at index 1 gives a span of 3.
                                if (controls[k].nColSpan > 0)
                                {
                                    if (controls[k].nType == Fenmero.Controls.FRAME || controls[k].nType == Fenmero.Controls.INLINEFRAME)
                                        cell.ColumnSpan = nCols - j;
                                    else
                                        cell.ColumnSpan = nCols - j;
                                }
                                else
                                {
                                    // Other cells on non-phone browsers get a fixed width from the
                                    // widest control in their column plus 5, scaled by 1.6. For
                                    // example, 100 gives 168px.
                                    if (!Global.m_cCommon[nSessionIndex].m_session.m_bPhoneDevice)
                                    {
                                        cell.Style["width"] = 
                                            string.Format("{0}px", Width(-1, FindTableWidth(controls, nContainerID, (j + 1)) + 5));
                                    }
                                }
                                if ((controls[k].dwFlags1 & Py.F_VtTop) == Py.F_VtTop)
                                {
                                    cell.VerticalAlign = VerticalAlign.Top;
                                }
                                // Centering and right alignment of cells are applied only on
                                // phones.
                                if ((controls[k].dwFlags1 & Py.F_Center) == Py.F_Center && Global.m_cCommon[nSessionIndex].m_session.m_bPhoneDevice)
                                {
                                    cell.HorizontalAlign = HorizontalAlign.Center;
                                }
                                if (controls[k].nType == Fenmero.Controls.STATIC && (controls[k].dwFlags1 & Py.F_Right) == Py.F_Right
                                    && Global.m_cCommon[nSessionIndex].m_session.m_bPhoneDevice)
                                {
                                    bSpecialStaticFix = true;
                                }
                                // Tabs, groups and tab pages with visible children get their own
                                // table, built inside this cell with the control's ID as the
                                // container.
                                if ((controls[k].nType == Fenmero.Controls.TABPAGE && ChildCount(controls, controls[k].nCtrlID) > 0) ||
                                        controls[k].nType == Fenmero.Controls.TAB || 
                                        controls[k].nType == Fenmero.Controls.GROUP)
                                {
                                    AddToTable(cell, controls, controls[k].nCtrlID);
                                }
                            }
                            else controls[k].control = null;
                        }
                    }
                    // A right-aligned static only right-aligns its phone cell when it is the
                    // cell's single control.
                    if (bSpecialStaticFix && cell.Controls.Count == 1)
                        cell.HorizontalAlign = HorizontalAlign.Right;
                }
            }
            // The leading spacer column is added after all rows exist, so every row gets it.
            CheckLeadingColSpace(tab, controls, nContainerID);
            parCtrl.Controls.Add(tab);
        }

        /// <summary>
        /// Sets a pixel width on the table that AddToTable placed in parCtrl. It expects that table
        /// to be parCtrl's first child and throws InvalidCastException otherwise.
        /// </summary>
        public void SetTableWidth(Control parCtrl, FenmeroControl[] controls, int nWidth)
        {
            Table tab = (Table)parCtrl.Controls[0];
            string sWidth = nWidth.ToString() + "px";
            tab.Style.Add("width", sWidth);
        }

        /// <summary>
        /// Looks up the control's foreground (nClrf) or background (nClrb) color ID in the
        /// session's list. IDs of 0 or less, or IDs not found, give def back unchanged.
        /// </summary>
        Color GetColor(FenmeroControl c, bool bForeColor, Color def)
        {
            Color cr;
            FenmeroColor w = null;
            if ((bForeColor) && (c.nClrf > 0))
            {
                w = FindColor(c.nClrf);
            }
            if ((!bForeColor) && (c.nClrb > 0))
            {
                w = FindColor(c.nClrb);
            }
            if (w != null) cr = Color.FromArgb(w.red, w.green, w.blue);
            else cr = def;
            return cr;
        }

        /// <summary>
        /// Linear search of the session's color list for the first entry with this ID; returns null
        /// when the list is null or has no match.
        /// </summary>
        FenmeroColor FindColor(int id)
        {
            int i;
            FenmeroColor[] w = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetColors();
            if (w != null)
            {
                for (i = 0; i < w.Length; i++)
                {
                    if (id == w[i].id)
                    {
                        return w[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over the session's font list.
        /// </summary>
        FenmeroFont FindFont(int id)
        {
            int i;
            FenmeroFont[] w = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetFonts();
            if (w != null)
            {
                for (i = 0; i < w.Length; i++)
                {
                    if (id == w[i].id)
                    {
                        return w[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the control names a font that exists and has FONT_FLAGS_BOLD set;
        /// IsItalic below does the same with the italic flag.
        /// </summary>
        bool IsBold(FenmeroControl c)
        {
            FenmeroFont f;
            if (c.nFont != 0)
            {
                f = FindFont(c.nFont);
                if (f != null)
                {
                    if ((f.wFlags & Generic.FONT_FLAGS_BOLD) == Generic.FONT_FLAGS_BOLD) // Bold
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        bool IsItalic(FenmeroControl c)
        {
            FenmeroFont f;
            if (c.nFont != 0)
            {
                f = FindFont(c.nFont);
                if (f != null)
                {
                    if ((f.wFlags & Generic.FONT_FLAGS_ITALIC) == Generic.FONT_FLAGS_ITALIC) // Italic
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Returns the font family to apply, or null to leave the name alone. No font ID gives
        /// null, and so does a family that matches Generic.DEFAULT_FONT ignoring case. A font that
        /// is not found, or has an empty family, returns sName, which HandleFont passes in as the
        /// current name.
        /// </summary>
        string FontName(FenmeroControl c, string sName)
        {
            FenmeroFont f;
            if (c.nFont != 0)
            {
                f = FindFont(c.nFont);
                if (f != null)
                {
                    if(f.sFamily.Length > 0)
                        {
                        if (f.sFamily.ToUpper() == Generic.DEFAULT_FONT.ToUpper())
                            return null;
                        return f.sFamily;
                        }
                }
            }
            else sName = null;
            return sName;
        }
        
        /// <summary>
        /// Applies the control's font to an ASP.NET FontInfo: bold, italic, family and a point
        /// size. Point sizes are stored in tenths, and when nothing sets one, the size is
        /// FontSize.NotSet.
        /// </summary>
        void HandleFont(FenmeroControl c, FontInfo f)
        {
            int nSessionIndex = Global.GetSessionIndex();
            FontUnit fu = new FontUnit(FontSize.NotSet);
            if (c.nFont != 0)
            {
                FenmeroFont wf = FindFont(c.nFont);
                if (wf != null && wf.nPointSize > 0)
                {
                    int fsize = wf.nPointSize;
                    if (Global.m_cCommon[nSessionIndex].m_session.m_nPhoneFontSize != 0)
                    {
                        // With a phone font size set, fonts of 8pt or more are shifted by its
                        // difference from 8pt. For example, 100 with a phone size of 120 gives
                        // 140, so 14pt.
                        if (fsize >= 80) fsize += (short)(Global.m_cCommon[nSessionIndex].m_session.m_nPhoneFontSize - 80);
                    }
                    else
                    {
                        // Without a phone font size, an iPhone turns an 8pt font into 10pt.
                        if (Global.m_cCommon[nSessionIndex].m_session.m_bIphone && fsize == 80) fsize += 20;
                    }
                    // Integer division drops the fraction, so 95 becomes 9pt.
                    fu = FontUnit.Point(fsize / 10);
                }
            }
            string sFont = FontName(c, f.Name);
            if (IsBold(c)) f.Bold = true;
            if (IsItalic(c)) f.Italic = true;
            if(sFont != null) f.Name = sFont;
            // Controls with no font take the phone font size when one is set, or 10pt on an
            // iPhone.
            if (Global.m_cCommon[nSessionIndex].m_session.m_nPhoneFontSize != 0 && c.nFont == 0)
                fu = FontUnit.Point(Global.m_cCommon[nSessionIndex].m_session.m_nPhoneFontSize / 10);
            else
            {
                // v8.40: 8pt is rendered as 9pt for Iphone which is too large.
                if(Global.m_cCommon[nSessionIndex].m_session.m_bIphone && c.nFont == 0) 
                    fu = FontUnit.Point(10);
            }
            f.Size = fu;
        }

        /// <summary>
        /// Both MapX and MapY scale by 1.5 whatever the type, so 40 units become 60px.
        /// </summary>
        int MapX(int nType, int xVal)
        {
            return (int)(xVal * HFACT_PDA);
        }

        int MapY(int nType, int yVal)
        {
            return (int)(yVal * HFACT_PDA);
        }

        int FindCtrlID(FenmeroControl[] controls, int nCtrlID)
        {
            int i;
            for (i = 0; i < controls.Length; i++)
            {
                if (controls[i].nCtrlID == nCtrlID) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the control's x (bXorY true) or y summed over its chain of parents, giving
        /// form-absolute coordinates. For example, x 10 inside a group at x 30 on the form gives
        /// 40. A parent ID not found in the array stops the chain, and the chain must not loop.
        /// </summary>
        int GetParentPos(FenmeroControl[] controls, int iSlot, bool bXorY) 
        {
            int cx = 0;
            int ii;
            if (controls[iSlot].nParentID != 0)
            {
                ii = FindCtrlID(controls, (int)controls[iSlot].nParentID); // Find parent control
                if (ii != -1) // if we found a group box
                {
                    if (bXorY) return GetParentPos(controls, ii, bXorY) + controls[iSlot].x;
                    return GetParentPos(controls, ii, bXorY) + controls[iSlot].y;
                }
            }
            if (bXorY) cx = controls[iSlot].x;
            else cx = controls[iSlot].y;
            
            return cx;
        }

        /// <summary>
        /// Writes CSS absolute position, top and left in pixels, and usually width and height, for
        /// the control MakeForm just created. Each cast repeats the flag test MakeForm used to
        /// choose the control, so the two must stay in step. Types without a case here (groups, tab
        /// pages) are left unpositioned.
        /// </summary>
        void SetAbsPosition(FenmeroControl[] controls, int ii)
        {
            int cx = MapX(controls[ii].nType, GetParentPos(controls, ii, true));
            int cy = MapY(controls[ii].nType, GetParentPos(controls, ii, false));
            int width = MapX(controls[ii].nType, controls[ii].cx);
            int height = MapY(controls[ii].nType, controls[ii].cy);

            switch (controls[ii].nType)
            {
                case Fenmero.Controls.STATIC:
                    {
                        if ((controls[ii].dwFlags1 & Py.F_Hyper) == Py.F_Hyper)
                        {
                            // F_HyperEx, set by MakeForm, tells a HyperLink apart from the
                            // LinkButton used for zone objects.
                            if ((controls[ii].dwFlags1 & Py.F_HyperEx) == Py.F_HyperEx)
                            {
                                HyperLink link = (HyperLink)controls[ii].control;

                                link.Style["Position"] = "Absolute";
                                link.Style["Top"] = string.Format("{0}px", cy);
                                link.Style["Left"] = string.Format("{0}px", cx);
                                link.Width = width;
                            }
                            else
                            {
                                LinkButton link = (LinkButton)controls[ii].control;

                                link.Style["Position"] = "Absolute";
                                link.Style["Top"] = string.Format("{0}px", cy);
                                link.Style["Left"] = string.Format("{0}px", cx);
                                link.Width = width;
                            }
                        }
                        else
                        {
                            // Literals render no element of their own, so nothing is positioned
                            // for data statics.
                            if ((controls[ii].dwFlags1 & CtlPos.WS_DATA) == CtlPos.WS_DATA)
                            {
                                Literal lit = (Literal)controls[ii].control;
                            }
                            else
                            {
                                Label label = (Label)controls[ii].control;
                                label.Style["Position"] = "Absolute";
                                label.Style["Top"] = string.Format("{0}px", cy);
                                label.Style["Left"] = string.Format("{0}px", cx);
                                label.Width = width;
                                // An empty label keeps its scaled height and a z-index of 0, so it
                                // is still drawn as a block behind other controls.
                                if (label.Text.Length == 0)
                                {
                                    label.Height = height;
                                    label.Style.Add("z-index", "0");
                                }
                            }
                        }
                        break;
                    }
                case Fenmero.Controls.DIB:
                    {
                        PictureControl pictrl = (PictureControl)controls[ii].control;
                        pictrl.Style["Position"] = "Absolute";
                        pictrl.Style["Top"] = string.Format("{0}px", cy);
                        pictrl.Style["Left"] = string.Format("{0}px", cx);
                        pictrl.Width = width;
                        pictrl.Height = height;
                        break;
                    }
                case Fenmero.Controls.PUSHBUTTON:
                    {
                        if ((controls[ii].dwFlags1 & Py.F_HtmlBtns) == Py.F_HtmlBtns)
                        {
                            Button pushbut = (Button)controls[ii].control;
                            //Hiding the control
                            if (!pushbut.Text.StartsWith("FrameCmd"))         
                            {
                                pushbut.Style["Position"] = "Absolute";
                                pushbut.Style["Top"] = string.Format("{0}px", cy);
                                pushbut.Style["Left"] = string.Format("{0}px", cx);
                                pushbut.Width = width;
                                pushbut.Height = height;
                            }
                        }
                        else
                        {
                            HtmlButton pushbut = (HtmlButton)controls[ii].control;
                            pushbut.Style["Position"] = "Absolute";
                            pushbut.Style["Top"] = string.Format("{0}px", cy);
                            pushbut.Style["Left"] = string.Format("{0}px", cx);
                        }
                        break;
                    }
                case Fenmero.Controls.EDIT:
                    {
                        if ((controls[ii].dwFlags1 & Py.F_AddFile) == Py.F_AddFile)
                        {
                            HtmlInputFile text = (HtmlInputFile)controls[ii].control;
                            text.Style["Position"] = "Absolute";
                            text.Style["Top"] = string.Format("{0}px", cy);
                            text.Style["Left"] = string.Format("{0}px", cx);
                            text.Size = Int32.Parse(Size(controls[ii].nType, controls[ii].cx));
                        }
                        else
                        {
                            TextBox text = (TextBox)controls[ii].control;
                            text.Style["Position"] = "Absolute";
                            text.Style["Top"] = string.Format("{0}px", cy);
                            text.Style["Left"] = string.Format("{0}px", cx);
                            text.Width = width;
                        }
                        break;
                    }
                case Fenmero.Controls.TEXT:
                    {
                        TextBox text = (TextBox)controls[ii].control;
                        text.Style["Position"] = "Absolute";
                        text.Style["Top"] = string.Format("{0}px", cy);
                        text.Style["Left"] = string.Format("{0}px", cx);
                        text.Width = width;
                        text.Height = height;
                        break;
                    }
                case Fenmero.Controls.CHECKBOX:
                    {
                        CheckBox cbox = (CheckBox)controls[ii].control;
                        cbox.Style["Position"] = "Absolute";
                        cbox.Style["Top"] = string.Format("{0}px", cy);
                        cbox.Style["Left"] = string.Format("{0}px", cx);
                        cbox.Width = width;
                        cbox.Height = height;
                        break;
                    }
                case Fenmero.Controls.RADIOBUTTON:
                    {
                        RadioButton radio = (RadioButton)controls[ii].control;
                        radio.Style["Position"] = "Absolute";
                        radio.Style["Top"] = string.Format("{0}px", cy);
                        radio.Style["Left"] = string.Format("{0}px", cx);
                        radio.Width = width;
                        radio.Height = height;
                        break;
                    }
                case Fenmero.Controls.DATE:
                    {
                        DatePick picker = (DatePick)controls[ii].control;
                        picker.Style["Position"] = "Absolute";
                        picker.Style["Top"] = string.Format("{0}px", cy);
                        picker.Style["Left"] = string.Format("{0}px", cx);
                        // The date picker is drawn 20px narrower than its scaled width.
                        picker.Width = width - 20;
                        picker.Height = height;
                        break;
                    }
                case Fenmero.Controls.SELECTLIST:
                    {
                        if ((controls[ii].dwFlags1 & Fenmero.CtlPos.WS_BORDER) == Fenmero.CtlPos.WS_BORDER)
                        {
                            SelectList sellist = (SelectList)controls[ii].control;
                            sellist.Style["Position"] = "Absolute";
                            sellist.Style["Top"] = string.Format("{0}px", cy);
                            sellist.Style["Left"] = string.Format("{0}px", cx);
                            sellist.Width = width;
                        }
                        else
                        {
                            ListBox sellist = (ListBox)controls[ii].control;
                            sellist.Style["Position"] = "Absolute";
                            sellist.Style["Top"] = string.Format("{0}px", cy);
                            sellist.Style["Left"] = string.Format("{0}px", cx);
                            sellist.Width = width;
                            sellist.Height = height;
                        }
                        break;
                    }
                case Fenmero.Controls.COMBO:
                case Fenmero.Controls.DROPBOX:
                    {
                        DropDownList combo = (DropDownList)controls[ii].control;
                        combo.Style["Position"] = "Absolute";
                        combo.Style["Top"] = string.Format("{0}px", cy);
                        combo.Style["Left"] = string.Format("{0}px", cx);
                        // Combos get their width as a CSS style; MakeForm leaves the Width
                        // property unset in this mode.
                        combo.Style["Width"] = string.Format("{0}px", width);
                        break;
                    }
                case Fenmero.Controls.INLINEFRAME:
                case Fenmero.Controls.FRAME:
                    {
                        FrameControl fctrl = (FrameControl)controls[ii].control;
                        fctrl.Style["Position"] = "Absolute";
                        fctrl.Style["Top"] = string.Format("{0}px", cy);
                        fctrl.Style["Left"] = string.Format("{0}px", cx);
                        fctrl.Width = width;
                        fctrl.Height = height;
                        break;
                    }
                case Fenmero.Controls.GRID:
                    {
                        // Grids position themselves through SetPosition. This cast expects the
                        // ListControl made for non-phone browsers.
                        ListControl list = (ListControl)controls[ii].control;
                        list.SetPosition(cx, cy, width, height);
                        break;
                    }
                case Fenmero.Controls.TAB:
                    {
                        TabControl tab = (TabControl)controls[ii].control;
                        tab.Style["Position"] = "Absolute";
                        tab.Style["Top"] = string.Format("{0}px", cy);
                        tab.Style["Left"] = string.Format("{0}px", cx);
                        tab.Width = width;
                        break;
                    }
                // Hyperlinked images are always sized; plain images only with F_AutoSize, as in
                // MakeForm.
                case Fenmero.Controls.IMAGE:
                    if ((controls[ii].dwFlags1 & Py.F_Hyper) == Py.F_Hyper)
                        {
                        HyperLink pic = (HyperLink)controls[ii].control;
                        pic.Style["Position"] = "Absolute";
                        pic.Style["Top"] = string.Format("{0}px", cy);
                        pic.Style["Left"] = string.Format("{0}px", cx);
                        pic.Width = width;
                        pic.Height = height;
                        }
                    else
                    {
                        Image pic = (Image)controls[ii].control;
                        pic.Style["Position"] = "Absolute";
                        pic.Style["Top"] = string.Format("{0}px", cy);
                        pic.Style["Left"] = string.Format("{0}px", cx);
                        if ((controls[ii].dwFlags1 & Py.F_AutoSize) == Py.F_AutoSize) // Available in v6.21
                        {
                            pic.Width = width;
                            pic.Height = height;
                        }
                    }
                    break;
            }
        }
	}
}
