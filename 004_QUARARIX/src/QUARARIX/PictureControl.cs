/*
 * Renders a clickable picture button: a LinkButton around a one-cell table whose panel holds an
 * optional image, a hidden line break and a text literal. CreateControl builds this inner tree,
 * and it must be called before SetText, SetCurState or Font, which all use those controls. SetText
 * parses a caption string into a tooltip, an image URL and a label, and SetCurState switches
 * between the pushed and released looks. Enabling the button subscribes the host MainForm's
 * PictureControl_Click handler. Render rewrites the generated link so the postback runs from
 * onclick. On small devices that are not phones, the width is forced to 100% and the height of
 * buttons without text is dropped.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing;

namespace QUARARIX
{
    public class PictureControl : LinkButton
    {
        int m_nCtrlID;
        System.Web.UI.WebControls.PlaceHolder m_parent;
        bool m_bFlat, m_b2State, m_bCenter, m_bEnable, m_bDouble, m_bPda;
        int m_nPushState, m_iHeight;
        string m_sText, m_sImageURL;
        Table m_InnerTable;
        TableCell m_InnerCell;
        Panel m_Content;
        Literal m_LineBreak, m_TextLiteral;
        System.Web.UI.WebControls.Image m_Img;

        public PictureControl()
        {
            m_nPushState = 0;
            // m_bEnable already defaults to false, so this only sets base.Enabled. The setter
            // skips the handler code, which matters because m_parent is still null here.
            this.Enabled = false;
            // True only for small devices that are not phones. It changes how the Height and Width
            // setters behave.
            m_bPda = !Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice && Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice;
        }

        public void CreateControl(System.Web.UI.WebControls.PlaceHolder parent, int nCtrlID, int iWidth, int iHeight, bool bFlat, bool b2State, bool bCenter)
        {
            TableRow r;

            m_parent = parent;
            m_bFlat = bFlat;
            m_b2State = b2State;
            m_bCenter = bCenter;
            m_bDouble = false;
            m_nCtrlID = nCtrlID;
            this.Width = iWidth;
            // This runs the Height override while m_InnerTable is still null, so only the outer
            // height is set. On such small devices m_sText is still null here, so the outer height
            // is cleared until SetText sets it again.
            this.Height = (m_iHeight = iHeight);
            this.CssClass = "PctBtn";
            if (!m_bFlat)
                this.CssClass = "PctBtn PctBtnBorders";

            m_InnerTable = new Table();
            m_InnerTable.CellPadding = 0;
            m_InnerTable.CellSpacing = 0;

            m_InnerCell = new TableCell();
            // Bordered buttons lose 2 units to their borders: a height of 24 gives an inner cell
            // of 22.
            m_InnerCell.Height = m_iHeight - (m_bFlat ? 0 : 2);

            r = new TableRow();
            m_InnerTable.Rows.Add(r);
            r.Cells.Add(m_InnerCell);

            if (m_bCenter)
                m_InnerCell.Style["text-align"] = "center";

            m_Img = new System.Web.UI.WebControls.Image();
            m_Img.ID = "I" + nCtrlID;
            m_TextLiteral = new Literal();
            m_LineBreak = new Literal();
            m_LineBreak.Text = "<br>";
            // The break stays hidden until SetTextX finds two-line text and a visible image.
            m_LineBreak.Visible = false;
            m_Content = new Panel();
            m_Content.Controls.Add(m_Img);
            m_Content.Controls.Add(m_LineBreak);
            m_Content.Controls.Add(m_TextLiteral);
            m_InnerCell.Controls.Add(m_Content);
            Controls.Add(m_InnerTable);
        }

        void SetTextX(string sText)
        {
            int nPos;
            string sT;

            nPos = sText.IndexOf("<br>");
            if (nPos >= 0)
                m_bDouble = true;
            else
                m_bDouble = false;

            sT = sText;
            // Single ampersands are removed and a double one becomes a literal ampersand by way of
            // a placeholder: "Save && E&xit" becomes "Save @@@ E&xit", then "Save @@@ Exit", then
            // "Save & Exit".
            sT = sT.Replace("&&", "@@@");
            sT = sT.Replace("&", "");
            sT = sT.Replace("@@@", "&");
            m_sText = sT;

            if (m_bDouble)
            {
                // The break is shown only when an image sits above the text.
                if (m_Img.Visible)
                    m_LineBreak.Visible = true;
                else
                    m_LineBreak.Visible = false;

                m_Content.CssClass = "PctBtnD";
                // Drops the first four characters, which is a leading <br>: "<br>Open" shows
                // "Open" under the image.
                m_TextLiteral.Text = m_sText.Substring(4);
            }
            else
            {
                m_LineBreak.Visible = false;
                m_Content.CssClass = null;
                m_TextLiteral.Text = m_sText;
            }
        }

        void SetTextXImgButt(string sImageURL, string sText)
        {
            m_sImageURL = sImageURL;

            // When both are empty, SetTextX is not called, so m_bDouble, the panel class and the
            // break keep their values from the previous call.
            if (m_sImageURL == "" && sText == "")
            {
                m_Img.Visible = false;
                m_sText = "";
                m_TextLiteral.Text = "";
            }
            else
            {
                if (m_sImageURL != "")
                {
                    m_Img.Visible = true;
                    m_Img.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL(m_sImageURL);
                }
                else
                    m_Img.Visible = false;

                SetTextX(sText);
            }
        }

        public void SetText(string sText)
        {
            int nPos, nPos1;
            string sHelp;

            // Help text in double brackets becomes the tooltip, and everything from "[[" onward is
            // cut off: "Open [[Opens a file]]" gives the tooltip "Opens a file" and the caption
            // "Open".
            if ((nPos = sText.IndexOf("[[")) != -1 && (nPos1 = sText.IndexOf("]]")) != -1)
            {
                sHelp = sText.Substring(nPos + 2, nPos1 - nPos - 2);
                sText = sText.Substring(0, nPos);
                ToolTip = sHelp;
            }

            nPos = sText.IndexOf(',');

            // Without a comma, SplitText(sText, 2, 2) gives the image URL and the text is empty.
            // With a comma, SplitText parts 1 and 2 become the image URL and the text.
            if (nPos < 0)
                SetTextXImgButt(Form.SplitText(sText, 2, 2), "");
            else
                SetTextXImgButt(Form.SplitText(sText, 1, 2), Form.SplitText(sText, 2, 2));

            // Applies the height again now that m_sText is known, so that on small devices a
            // button with no text loses its fixed height and other buttons get it back.
            this.Height = m_iHeight;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            System.IO.StringWriter stw = new System.IO.StringWriter();
            System.Web.UI.HtmlTextWriter htw = new HtmlTextWriter(stw);

            // Renders into a buffer first so that the markup can be edited before it is written
            // out.
            base.Render(htw);

            string sHtml = stw.ToString();
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(sHtml,
                @"doPostBack\(.+\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // If a doPostBack call is found, each "href" becomes "href='javascript:{}' onclick"
            // and "; return false;" is added after the call. The postback then runs on click, and
            // the browser does not follow the link.
            if (m.Success)
                sHtml = sHtml.Replace("href", "href='javascript:{}' onclick").Replace(m.Value,
                    m.Value + "; return false;");

            writer.Write(sHtml);
        }

        public override bool Enabled
        {
            get
            {
                return m_bEnable;
            }
            set
            {
                base.Enabled = value;

                // base.Enabled is always updated, but the handler is added or removed only when
                // the state flips, so it is never attached twice. m_parent must already be set and
                // its page must be a MainForm for the cast.
                if (value != m_bEnable)
                {
                    m_bEnable = value;
                    MainForm pg = (MainForm)m_parent.Page;
                    if (value)
                    {
                        this.Click += new EventHandler(pg.PictureControl_Click);
                    }
                    else
                    {
                        this.Click -= new EventHandler(pg.PictureControl_Click);
                    }
                }
            }
        }

        public void SetCurState(int nPushState)
        {
            // -1 toggles between 0 and 1, and any other value is stored as given. Only 1 makes the
            // text bold, but any nonzero value gives a non-flat button the PctBtnBorders2 class.
            if (nPushState == -1)
                m_nPushState = (m_nPushState == 1 ? 0 : 1);
            else
                m_nPushState = nPushState;

            if (m_nPushState == 1)
                m_Content.Style["font-weight"] = "bold";
            else
                m_Content.Style.Remove("font-weight");

            if (!m_bFlat)
            {
                if (m_nPushState == 0)
                    this.CssClass = "PctBtn PctBtnBorders";
                else
                    this.CssClass = "PctBtn PctBtnBorders2";
            }
        }

        public int GetCurState()
        {
            return m_nPushState;
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // A request to show the button becomes false when it has neither an image URL nor
                // text. Before SetText, m_sImageURL is null, which counts as non-empty here, so
                // the button can still be shown.
                if ((!value || m_sImageURL != "") || m_TextLiteral.Text != "")
                {
                    // OK
                }
                else
                    value = false;

                base.Visible = value;
            }
        }

        public override Unit Height
        {
            get
            {
                return base.Height;
            }
            set
            {
                // Any fractional part of the unit is truncated.
                m_iHeight = (int)value.Value;

                // The check is on m_InnerTable but m_InnerCell is the one assigned; it works
                // because CreateControl creates both together.
                if (m_bPda && (m_sText == null || m_sText.Length == 0))
                {
                    base.Height = Unit.Empty;
                    if (m_InnerTable != null)
                        m_InnerCell.Height = Unit.Empty;
                }
                else
                {
                    base.Height = value;
                    if (m_InnerTable != null)
                        m_InnerCell.Height = m_iHeight - (m_bFlat ? 0 : 2);
                }
            }
        }

        public override Unit Width
        {
            get
            {
                return base.Width;
            }
            set
            {
                // On small devices that are not phones, any requested width is replaced by full
                // width.
                if (m_bPda)
                    value = Unit.Percentage(100);

                base.Width = value;
            }
        }

        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;

                // The image is created only in CreateControl, so the null check covers BackColor
                // being set before that.
                if( m_Img != null )
                    m_Img.BackColor = value;
            }
        }

        public override System.Web.UI.WebControls.FontInfo Font
        {
            get
            {
                // Returns the inner panel's font, so font settings style the image and caption
                // panel rather than the outer link.
                return m_Content.Font;
            }
        }
    }
}
