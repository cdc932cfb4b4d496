/*
 * Renders a paged grid of string cells as an ASP.NET Table inside PlaceHolder1 and reads checkbox
 * edits back. CreateControl must run first: it stores the control and dialog IDs, reduces the
 * behaviour flags, keeps the column descriptors whose nCtrlID matches this control and restores
 * the current page from session state. SetData then takes a flat, row-major string array whose
 * first m_nCols entries are the header, and rebuilds the table from scratch: a header row, one
 * page of data rows, and a footer of paging links whose IDs encode what was clicked. Clicks go to
 * handlers on the hosting MainForm; SetPage, SetCurSel and GetCurSelInternal change the page and
 * rebuild, and SyncData copies checkbox states back into the array and serialises it.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Drawing;
using System.Security;

namespace QUARARIX
{
	public class ListControl : System.Web.UI.UserControl
	{
        /// <summary>
        /// Upper limit on page-number links in the footer; CreateControl lowers it to 7 on small
        /// devices.
        /// </summary>
        private int DISPLAYLINKS = DISPLAYLINKS_DEF;

        const int DISPLAYLINKS_DEF = 15;
        /// <summary>
        /// Column type codes compared with FenmeroGrid.nType; FindColType also yields TYPE_LINK for
        /// a text column and TYPE_HIDDEN for any zero-width column.
        /// </summary>
        const int TYPE_TEXT = 0;
        const int TYPE_LINK = 1;
        const int TYPE_CHECK = 4;
        const int TYPE_BITMAP = 8;
        const int TYPE_EDIT = 3;
        const int TYPE_HIDDEN = -1;

		/// <summary>
		/// Value of m_nSelected when no row is selected; being negative, m_nSelected-1 never equals
		/// a row index in CreateRows.
		/// </summary>
		const int TYPE_NOSEL = -2;
		/// <summary>
		/// A control with this ID never gets a sum row (see WantSum).
		/// </summary>
		const int CTRLID_SPECIAL = 27000;

        Table m_tab;
        int m_nCtrlID;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
        PlaceHolder m_parent;
        /// <summary>
        /// Only this control's descriptors, in their original order, so an index here equals the
        /// column index inside each data row.
        /// </summary>
        Fenmero.Structs.FenmeroGrid[] m_desc;
        /// <summary>
        /// Count of all columns, hidden ones included; it is the stride of one row in m_sItems.
        /// </summary>
        int m_nCols;
        /// <summary>
        /// Data rows, header excluded; set by CreateTableData.
        /// </summary>
        int m_nRows;
        /// <summary>
        /// Rows per page, 8 unless SetDisplayRows changes it; CreateRows always renders this many
        /// table rows, padding when data runs out.
        /// </summary>
        int m_nDisplayRows;
        int m_nVisibleCols; // inte alla definierade kolumner syns
        bool m_bAsLinks;
        /// <summary>
        /// 1-based current page, persisted per dialog and control in the session.
        /// </summary>
        int m_nCurPage;
        int m_nTotalPages;
        /// <summary>
        /// Flat array: header in entries 0..m_nCols-1, then each data row in turn.
        /// </summary>
        string[] m_sItems;
        uint m_dwDlgID;
        int m_nFlags;
        /// <summary>
        /// 1-based number of the selected data row, or TYPE_NOSEL.
        /// </summary>
        int m_nSelected;
        /// <summary>
        /// Reset for each row in CreateRows and bumped per link, so link IDs differ within a row.
        /// </summary>
        int m_nIDWrk; // används för att lista de textcellns kontroller som kan tänkas finnas int
        bool m_bDblclk;
        bool m_bSelChange;

		#region Komponent-initieringar/avinitieringar

        private void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Two passes: the first counts the entries for m_nCtrlID to size m_desc, the second copies
        /// them and counts those with non-zero width. Example: entries for controls 5, 7, 5 with
        /// widths 10, 20, 0 and m_nCtrlID 5 give m_nCols 2 and m_nVisibleCols 1. m_nCtrlID must be
        /// set before this runs.
        /// </summary>
        private void ParseDesc( Fenmero.Structs.FenmeroGrid[] desc )
        {
            int nCol;
            int i;

            m_nVisibleCols = 0;
            m_nCols = 0;

            for (i = 0; i < desc.Length; i++)
            {
                if( desc[i].nCtrlID == m_nCtrlID)
                    m_nCols++;
            }

            m_desc = new Fenmero.Structs.FenmeroGrid[m_nCols];

            i = nCol = 0;

            for (; i < desc.Length; i++)
            {
                if (desc[i].nCtrlID == m_nCtrlID)
                {
					m_desc[nCol++] = desc[i];

                    if( desc[i].nWidth != 0 )
                        m_nVisibleCols++;
                }
            }
        }

		/// <summary>
		/// Sets up the state every other member relies on and always returns true. Order matters:
		/// m_nCtrlID is stored before ParseDesc filters by it, and the flags are reduced before
		/// m_bAsLinks is derived from them.
		/// </summary>
		public bool CreateControl( PlaceHolder parent, uint dwDlgID, int nCtrlID, 
                 Fenmero.Structs.FenmeroGrid[] desc, int nFlags )
		{
            m_tab = new Table();
            m_nCtrlID = nCtrlID;
            m_dwDlgID = dwDlgID;
            m_nFlags = nFlags;

            m_nSelected = TYPE_NOSEL;
            m_nDisplayRows = 8;
            m_bDblclk = m_bSelChange = false;

            // Small devices get a shorter window of page links.
            if( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == true )
                DISPLAYLINKS = 7;

            // When SFS_NOTIFYSELC or SFS_DBLCLICK is present, m_nFlags is replaced by
            // SFS_NOTIFYSELC alone, so SFS_SELLINKS and other bits are dropped; the matching bool
            // records which flag was seen.
            if( (m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC) == (int)Fenmero.Global.SFS.SFS_NOTIFYSELC )
            {
                m_bSelChange = true;
                m_nFlags = (int)Fenmero.Global.SFS.SFS_NOTIFYSELC;
            }

            if( (m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK) == (int)Fenmero.Global.SFS.SFS_DBLCLICK )
            {
                m_bDblclk = true;
                m_nFlags = (int)Fenmero.Global.SFS.SFS_NOTIFYSELC;
            }

            if( (m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC) == (int)Fenmero.Global.SFS.SFS_NOTIFYSELC )
                if( (m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK) == (int)Fenmero.Global.SFS.SFS_DBLCLICK )
                    m_nFlags &= (int)Fenmero.Global.SFS.SFS_DBLCLICK;

            m_tab.Attributes["width"] = "100%";
            m_tab.CssClass = "ListControl";
            m_tab.CellPadding = 1;
            m_tab.CellSpacing = 1;
            // The table ID is built from the control ID, so several lists on one page get distinct
            // IDs.
            m_tab.ID = "LC"+nCtrlID.ToString();

            m_parent = parent;

            // The table goes into this control's own placeholder; the parent placeholder is kept
            // only to reach the hosting page.
            PlaceHolder1.Controls.Add(m_tab);

            ParseDesc(desc);

            // Restores the page last chosen for this dialog and control, so paging survives round
            // trips; SetPage writes it back.
            m_nCurPage = Global.m_cCommon[Global.GetSessionIndex()].m_session.GetListControlPage(dwDlgID, nCtrlID);

            // Any of these flags makes the first visible text column render as a link and turns
            // off row-click selection in CreateRows.
            m_bAsLinks = ((m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC) ==  (int)Fenmero.Global.SFS.SFS_NOTIFYSELC) ||
                       ((m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK) ==  (int)Fenmero.Global.SFS.SFS_DBLCLICK) ||
                       ((m_nFlags & (int)Fenmero.Global.SFS.SFS_SELLINKS) ==  (int)Fenmero.Global.SFS.SFS_SELLINKS);

			return true;
		}

        /// <summary>
        /// Header texts are the first m_nCols array entries; zero-width columns get no cell, so
        /// header cells line up with data cells.
        /// </summary>
        void CreateHeader(string[] sItems)
        {
            TableRow row = new TableRow();
            m_tab.Rows.Add(row);

            row.CssClass = "ListControl-header";

            for (int i=0; i< m_nCols; i++)
            {
                TableCell cell = new TableCell();

                if (FindColType(i) != TYPE_HIDDEN)
                {
                    row.Cells.Add(cell);
                    cell.Text = sItems[i];
                    cell.HorizontalAlign = FindAdjust(i);

                    cell.CssClass = "ListControl-header-link";

                    cell.Wrap = false;
                }
            }
        }

        /// <summary>
        /// Zero-width columns are hidden and non-text descriptors keep their own type. For text
        /// columns, when rows are links, the first visible text column becomes TYPE_LINK and later
        /// ones stay TYPE_TEXT; without links the result is TYPE_TEXT. Example with links: types
        /// check, text, text, all non-zero width, give check, link, text.
        /// </summary>
        int FindColType( int nCol ) // returnerar vanliga kontrolltyper
        {
            int nHighBounds;

            if( m_bAsLinks == true )
                nHighBounds = 1;
            else
                nHighBounds = 0;

            if (nCol >= 0 && nCol < m_nCols)
            {
                if( m_desc[nCol].nWidth == 0 )
                    return TYPE_HIDDEN;

                if (m_desc[nCol].nType != TYPE_TEXT)
                    return m_desc[nCol].nType;
            }

            if (m_bAsLinks == true) // inte tom, ej synlig, åtminstone dubletten av TYPE_LINK finns nu
            {
                int i = 0;
                for (; i < m_nCols; i++)
                {
                    if (m_desc[i].nType == TYPE_TEXT && m_desc[i].nWidth != 0)
                        break;
                }

                // Only columns after the first visible text column fall back to text; that column
                // itself falls through to TYPE_LINK.
                if (nCol > i)
                    return TYPE_TEXT;
            }

            return nHighBounds;
        }

        /// <summary>
        /// Bitmaps keep the default alignment, DTA_RIGHT columns align right, and all else,
        /// including out-of-range indexes, aligns left.
        /// </summary>
        HorizontalAlign FindAdjust( int nCol )
        {
            if (nCol >= 0 && nCol < m_nCols)
            {
                if (m_desc[nCol].nType == TYPE_BITMAP)
                    return HorizontalAlign.NotSet;

                if (m_desc[nCol].nAlign == Fenmero.Global.DTA_RIGHT)
                    return HorizontalAlign.Right;
            }

            return HorizontalAlign.Left;
        }

        /// <summary>
        /// Column width as a share of all descriptor widths, with integer division. Example: widths
        /// 10, 30, 60 give 30% for column 1; widths 1, 1, 1 give 33% each. Returns 0% for an
        /// out-of-range index or when every width is zero.
        /// </summary>
        String FindRelWidth( int nCol )
        {
            int i;
            int nWidthTot = 0;

            for (i = 0; i < m_nCols; i++)
            {
                    nWidthTot += m_desc[i].nWidth;
            }

            if (nCol >= 0 && nCol < m_nCols && nWidthTot != 0)
            {
                return String.Format("{0}%", 100 * m_desc[nCol].nWidth / nWidthTot);
            }
            else
            {
                return "0%";
            }
        }

		/// <summary>
		/// Renders one cell according to FindColType; hidden columns add no cell, which is why
		/// SyncData locates cells through MapCol.
		/// </summary>
		void AddCellContent( TableRow row, string[] sItems, int nCurRowIndex, int nRow, int nCol, bool bSelected )
		{
			TableCell cell;
			string sText = null;
			bool bHide = false;

			// The hosting page must be a MainForm, whose handlers receive the link clicks.
			MainForm mf = (MainForm)m_parent.Page;

			// Flat index: skip the header (m_nCols), whole earlier pages, earlier rows on this
			// page, then the column. Example: 4 columns, 8 rows per page, page index 1, row 2,
			// column 3 gives 4+32+8+3 = 47; nRowIndexInt is 44/4 = 11, the header counting as row
			// 0.
			int nIndex = m_nCols;
			nIndex += m_nDisplayRows * nCurRowIndex * m_nCols;
			nIndex += nRow * m_nCols;
			int nRowIndexInt = nIndex / m_nCols;
			nIndex += nCol;

			int nColType;

			// Past the end of the data the page is padded with non-breaking spaces shown as plain
			// text.
			if (nIndex < sItems.Length)
				sText = sItems[nIndex];
			else
			{
				sText = "&nbsp;";
				bHide = true;
			}

			nColType = FindColType(nCol);

			if (nColType == TYPE_HIDDEN)
				return;

			if (bHide == true)
				nColType = TYPE_TEXT;

			cell = new TableCell();
			row.Cells.Add(cell);
			
			cell.Attributes["width"] = FindRelWidth(nCol);

			cell.Wrap = false;

			cell.HorizontalAlign = FindAdjust(nCol);
			if (nColType == TYPE_LINK)
			{
				LinkButton link = new LinkButton();

				// With SFS_SELLINKS the cell click runs the script taken from a hidden column of
				// this row (see GetClickCommand).
				if ((m_nFlags & (int)Fenmero.Global.SFS.SFS_SELLINKS) == (int)Fenmero.Global.SFS.SFS_SELLINKS)
					cell.Attributes.Add("onclick", GetClickCommand(sItems, nCurRowIndex, nRow));

				// Plain text becomes a postback LinkButton; text that already holds an anchor tag
				// is written as raw markup and gets no server-side click handler.
				if (sText.IndexOf("<a href") == -1) // det är inte en kodad textsträng
				{
					cell.Controls.Add(link);
					link.Text = HttpUtility.HtmlEncode(sText);
					// The ID carries the control ID, the absolute row number and the per-row
					// counter, which keeps IDs distinct on the page.
					link.ID = "C"+m_nCtrlID.ToString()+"_"+nRowIndexInt+"_"+m_nIDWrk;
					m_nIDWrk++;

					link.Click += new System.EventHandler(mf.ListControl_Click);
				}
				else
				{
					string sNewText, t;
					int delimPos, delimPos2, delimPos3;

					sNewText = sText;

					delimPos = sText.IndexOf("=");

					if (delimPos > -1)
					{
						delimPos2 = sText.IndexOf("=", delimPos+1);

						if (delimPos2 > -1)
						{
							delimPos3 = sText.IndexOf(">", delimPos2);
							t = sText.Substring(delimPos2+1, delimPos3-delimPos2-1);
							sNewText = sText.Substring(0, delimPos2+1) + t + sText.Substring(delimPos3);
						}
					}

					cell.Text = sNewText;
				}

			}
			else if ( nColType == TYPE_CHECK)
			{
				CheckBox cb = new CheckBox();

				cell.Attributes["align"] = "center";
                
				cell.Controls.Add(cb);
				// Only the exact text J checks the box; SyncData writes J or N back.
				if( sText == "J" )
					cb.Checked = true;
				cb.Text = "";
				// ID holds control ID, row number and descriptor column index.
				cb.ID = "X"+m_nCtrlID.ToString()+"_"+nRowIndexInt+"_"+nCol;
			}
			else if (nColType == TYPE_BITMAP)
			{
				System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();

				cell.Attributes["align"] = "center";

				cell.Controls.Add(img);
				// An empty value shows 1pixel.gif; otherwise the value names a file under
				// lcimage/.
				if (sText.Length == 0)
					img.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL("1pixel.gif");
				else {
					img.ImageUrl = Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL("lcimage/"+sText);
				}

				img.AlternateText = "";
			}
			else if (nColType == TYPE_TEXT)
			{
				// Padding text is already markup and is written raw; real values are HTML-encoded.
				if (bHide == true)
					cell.Text = sText;
				else
					cell.Text = HttpUtility.HtmlEncode(sText);

				// Unselected rows get blue text; selected rows get no cell colour, so the row's
				// white text applies.
				if (!bSelected)
					cell.Style.Add("color", "#0000FF");
			}
		}

		/// <summary>
		/// Scans the zero-width columns of the row in order and returns the first value containing
		/// javascript, or an empty string when none does or the row lies past the data. The row
		/// start is computed as in AddCellContent.
		/// </summary>
		string GetClickCommand( string[] sItems, int nCurRowIndex, int nRow )
        {
            int nIndex = m_nCols;
            nIndex += m_nDisplayRows * nCurRowIndex * m_nCols;
            nIndex += nRow * m_nCols;

            string sText;

            for (int i = 0; i < m_nCols; i++)
            {
                if( m_desc[i].nWidth == 0 )
                {
                    if( sItems.Length > nIndex+i )
                    {
                        sText = sItems[nIndex+i];
                        if( sText.IndexOf("javascript") != -1 )
                            return sText;
                    }
                }
            }

            return "";
        }

		/// <summary>
		/// Returns the row's first column, escaped for a single-quoted script argument, but only
		/// when that column is hidden; otherwise, or past the data, the result is empty.
		/// </summary>
		string GetHiddenVal( string[] sItems, int nCurRowIndex, int nRow )
        {
			string sText;

            int nIndex = m_nCols;
            nIndex += m_nDisplayRows * nCurRowIndex * m_nCols;
            nIndex += nRow * m_nCols;

			if (nIndex < sItems.Length)
				sText = sItems[nIndex];
			else
			{
				sText = "";
			}

            int nColType = FindColType(0);

            if (nColType != TYPE_HIDDEN)
				return "";
            else
				return EscapeScriptString(sText);
        }

		/// <summary>
		/// Backslashes are doubled first so the backslashes added for quotes and line breaks are
		/// not doubled again. Example: a'b becomes a\'b. Null gives an empty string.
		/// </summary>
		private static string EscapeScriptString( string s )
		{
			if (s == null)
				return "";

			return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
		}

        /// <summary>
        /// Always emits m_nDisplayRows rows for zero-based page nCurIndex, even when data runs out.
        /// </summary>
        void CreateRows(string[] sItems, int nCurIndex)
        {
            int i;

            for (i = 0; i < m_nDisplayRows; i++)
            {
                TableRow row = new TableRow();

				m_tab.Rows.Add(row);

                row.ID = m_nCtrlID.ToString()+"_"+i;

				if (m_bAsLinks == false)
				{
					// Without link columns, clicking a row calls the page script SetSel with the
					// control ID, the 1-based absolute row number and the hidden first-column
					// value. Example: page index 1, row 2, 8 rows per page gives 11.
					row.Attributes.Add("onclick", "javascript:SetSel(this, false, '"+m_nCtrlID.ToString()+"','"+(1+i+nCurIndex*m_nDisplayRows).ToString()+"', '"+GetHiddenVal(sItems, nCurIndex, i)+"')");
				}
                
				if( i%2 == 0 )
                    row.CssClass = "ListControl-even";
                else
                    row.CssClass = "ListControl-odd";

				bool bSelected = false;

                // m_nSelected is 1-based, hence the -1; the highlight is applied only when rows
                // are not links.
                if( (i+(nCurIndex)*m_nDisplayRows == m_nSelected-1) )
                {
					if (m_bAsLinks == false)
					{
						row.Style.Add("color", "#ffffff");
						// For a colour without a known name, Color.Name is its ARGB hex, ff000080
						// here; dropping the alpha digits leaves 000080.
						row.Style.Add("background-color", "#"+Color.FromArgb( 0, 0, 128).Name.Substring(2));
						bSelected = true;
					}
				}

				// The counter restarts per row; link IDs also contain the row number, so they stay
				// unique.
				m_nIDWrk = 0;

                for( int j=0;j<m_nCols;j++ ) {
                    AddCellContent( row, sItems, nCurIndex, i, j, bSelected );
                }
            }
        }

        /// <summary>
        /// True when any right-aligned, non-bitmap column exists, never for CTRLID_SPECIAL; those
        /// are the columns SumCol adds up.
        /// </summary>
        bool WantSum(string[] sItems)
        {
            int i;
            bool bWrk = false;

            if (m_nCtrlID != CTRLID_SPECIAL) // speciellt för summeringar
            {
                for (i = 0; i < m_nCols; i++)
                {
                    if (m_desc[i].nAlign == Fenmero.Global.DTA_RIGHT && m_desc[i].nType != TYPE_BITMAP) // definieras högerjusterat är med i summeringen
                        bWrk = true;
                }
            }

            return bWrk;
        }

        /// <summary>
        /// Adds the column over every data row, not just the current page; a column that is not
        /// summable gives &amp;nbsp;.
        /// </summary>
        String SumCol(string[] sItems, int nCol)
        {
            int nRow;
            string sText = "&nbsp;";
            string t;
            double dNum;
            double dSum = 0;

            int nIndex;

            if (!(nCol >= 0 && nCol < m_nCols && m_desc[nCol].nAlign == Fenmero.Global.DTA_RIGHT && m_desc[nCol].nType != TYPE_BITMAP))
                return sText;

            for (nRow = 0; nRow < m_nRows; nRow++)
            {
                nIndex = m_nCols + nRow * m_nCols;
                nIndex += nCol;

                if (nIndex < sItems.Length)
                {
                    t = sItems[nIndex];

                    try
                    {
                        // Leading white space is trimmed, commas removed and the point turned into
                        // a comma before parsing with the current culture. Example: 1,234.50
                        // becomes 1234,50.
                        t = t.TrimStart(new char[]{});
                        t = t.Replace( ",", "" );
	                    t = t.Replace( '.', ',' );
                        dNum = Double.Parse(t);
                    }
                    catch (FormatException f)
                    {
                        if (f.Source == null)
                        {
                        }

                        dNum = 0;
                    }

                    dSum += dNum;
                }
            }

            // Fixed-point text with the current culture's default number of decimals.
            return String.Format("{0:f}", dSum);
        }

        /// <summary>
        /// Adds a sum row under the data unless the device is small or WantSum is false; hidden
        /// columns get no cell so the sums line up with the data columns.
        /// </summary>
        void CreateSum(string[] sItems, int nIndex)
        {
            TableRow row = new TableRow();

            if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == true || !WantSum(sItems))
                return;

            m_tab.Rows.Add(row);

            for (int i=0; i< m_nCols; i++)
            {
                if (FindColType(i) == TYPE_HIDDEN)
                {
                }
                else
                {
                    string t;
                    TableCell cell = new TableCell();

                    t = SumCol(sItems, i);

                    row.Cells.Add(cell);

                    cell.CssClass = "ListControl-sum";
                    cell.Text = t;
                }
            }
        }

        /// <summary>
        /// Builds the footer row: a left cell holds the page label, previous and next buttons and a
        /// window of page links, and a right-aligned cell holds first and last links. Clicks go to
        /// the MainForm handlers, and the IDs carry what was clicked.
        /// </summary>
        void CreateFoot(string[] sItems, int nIndex)
        {
            TableRow row = new TableRow();
            int nTotalPages = m_nTotalPages;
			MainForm mf = (MainForm)m_parent.Page;

            m_tab.Rows.Add(row);
            TableCell cellHdr = new TableCell();

			row.Cells.Add(cellHdr);
			// With the right cell added later, the footer spans m_nVisibleCols columns in total.
			cellHdr.ColumnSpan = m_nVisibleCols-1;
			cellHdr.CssClass = "ListControl-foot";

            Table tab0 = new Table();
            tab0.CellPadding = 0;
            tab0.CellSpacing = 0;
            tab0.ID = "F"+m_nCtrlID.ToString();

            cellHdr.Controls.Add(tab0);

            LinkButton link;
            ImageButton imgBtn;
            TableCell cell;
            TableRow row0 = new TableRow();
            
            tab0.Rows.Add(row0);

            cell = new TableCell();
            row0.Cells.Add(cell);

            cell.Text = "Sid "+m_nCurPage.ToString()+" av "+nTotalPages.ToString();

            cell.CssClass = "ListControl-foot-cell";

            imgBtn = new ImageButton();

            cell = new TableCell();
            row0.Cells.Add(cell);
            cell.Controls.Add(imgBtn);

            cell.CssClass = "ListControl-foot-cell";

            imgBtn.ImageUrl = "image/lcleft.gif";
            imgBtn.ToolTip = "Förra sidan";
            // The ID carries the target page, current minus 1; the next button carries current
            // plus 1. No bounds apply here; SetPage ignores pages out of range.
            imgBtn.ID = "F"+m_nCtrlID.ToString()+"_"+(m_nCurPage-1).ToString();
            imgBtn.Click += new System.Web.UI.ImageClickEventHandler(mf.ListControlImage_Click);

            imgBtn = new ImageButton();

            cell = new TableCell();
            row0.Cells.Add(cell);
            cell.Controls.Add(imgBtn);

            cell.CssClass = "ListControl-foot-cell";

            imgBtn.ImageUrl = "image/lcright.gif";
            imgBtn.ToolTip = "Nästa sida";
            imgBtn.ID = "N"+m_nCtrlID.ToString()+"_"+(m_nCurPage+1).ToString();
            imgBtn.Click += new System.Web.UI.ImageClickEventHandler(mf.ListControlImage_Click);

            int i;

            // At most DISPLAYLINKS page links are shown.
            if( nTotalPages > DISPLAYLINKS )
                nTotalPages = DISPLAYLINKS;

            for( i=0;i<nTotalPages;i++ )
            {
                link = new LinkButton();

                cell = new TableCell();
                row0.Cells.Add(cell);
                cell.Controls.Add(link);

                cell.CssClass = "ListControl-foot-cell";

                int t;
                int l = m_nTotalPages;

                // Picks the window of pages, with l total pages and D = DISPLAYLINKS: from page 1
                // when all fit or the current page is 1 to 3, the last D pages when the current
                // page is near the end, otherwise from current minus 3. Example: D 15 and 40
                // pages: current 10 shows 7 to 21, current 30 shows 26 to 40.
                if( l <= DISPLAYLINKS || m_nCurPage <= 3 )
                    t = i+1;
                else if( (m_nCurPage - 3) > (l - DISPLAYLINKS) )
                        t = (l - DISPLAYLINKS) + i+1;
                    else
                    {
                            t = i + m_nCurPage-3;
                    }

                if( m_nCurPage == t )
                {
                    cell.CssClass = "ListControl-foot-cell-hilight";
                } 

                link.Text = String.Format("{0}", t);
                link.ToolTip = String.Format("Sidan {0} av {1}", t, l);
                // The ID holds the slot number 1 to D, not the page number t.
                link.ID = "P"+m_nCtrlID.ToString()+"_"+(i+1).ToString();
                link.Click += new System.EventHandler(mf.ListControl_Click);
            }

			// new area

			Table tab = new Table();

			TableCell cell1 = new TableCell();
            int nTotPages = m_nTotalPages;


			TableRow row2 = new TableRow();
			tab.CellPadding = 1;
			tab.CellSpacing = 1;

			row.Cells.Add(cell1);
			cell1.CssClass = "ListControl-foot";
			cell1.Attributes["align"] = "right";

			cell1.Controls.Add(tab);
			tab.Rows.Add(row2);

			link = new LinkButton();
			cell = new TableCell();

			row2.Cells.Add(cell);
			cell.Controls.Add(link);

			// Small devices get text labels instead of images and no separator.
			if( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false)
			{
				link.Text = "<img src='image/gofirst.gif' border='0'>";
			}
			else
			{
				link.Text = "Första";
			}

            // First and last links carry page 1 and the total page count in their IDs.
            link.ID = "X"+m_nCtrlID.ToString()+"_1";
            link.Click += new System.EventHandler(mf.ListControl_Click);

			if( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false)
			{
				cell = new TableCell();
				row2.Cells.Add(cell);
				cell.Text = "&nbsp;|&nbsp;";
			}

			link = new LinkButton();
			cell = new TableCell();

			row2.Cells.Add(cell);
			cell.Controls.Add(link);

			if( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false)
			{
				link.Text = "<img src='image/golast.gif' border='0'>";
			}
			else
			{
				link.Text = "Sista";
			}
            link.ID = "Y"+m_nCtrlID.ToString()+"_"+(nTotPages).ToString();
            link.Click += new System.EventHandler(mf.ListControl_Click);
        }
        
        /// <summary>
        /// Derives row and page counts from the array and rebuilds the table; with no columns it
        /// returns false before dividing by m_nCols. Example: 4 columns and 44 entries give 10 data
        /// rows, and 8 rows per page give 2 pages.
        /// </summary>
        bool CreateTableData()
        {
            if (m_nCols <= 0)
                return false;

            m_nRows = m_sItems.Length / m_nCols - 1;
            m_nTotalPages = m_nRows / m_nDisplayRows;
            if (m_nRows % m_nDisplayRows != 0) m_nTotalPages++;

            // Clearing first lets repeated calls from SetData and SetPage replace rows instead of
            // appending them.
            m_tab.Rows.Clear();

            CreateHeader(m_sItems);
            // The current page is passed zero-based.
            CreateRows(m_sItems, m_nCurPage-1);
            CreateFoot(m_sItems, m_nCurPage-1);

            return true;
        }

        /// <summary>
        /// Keeps a reference to the caller's array, which SyncData later edits in place, and
        /// rebuilds the table; CreateControl must have run.
        /// </summary>
        public bool SetData(string[] sItems)
        {
            m_sItems = sItems;
            return CreateTableData();
        }

        /// <summary>
        /// Re-filters descriptors for the existing control ID; the table is not rebuilt until the
        /// next SetData or SetPage.
        /// </summary>
        public void SetNewDesc( Fenmero.Structs.FenmeroGrid[] griddesc )
        {
            ParseDesc(griddesc);
        }

        public int GetCols()
        {
            return m_nCols;
        }

        /// <summary>
        /// Pages outside 1..m_nTotalPages from the last build are ignored, but the table is rebuilt
        /// either way; a valid page is saved in the session first.
        /// </summary>
        public bool SetPage( int nPage )
        {
            if (nPage > 0 && nPage <= m_nTotalPages)
            {
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetListControlPage(m_dwDlgID, m_nCtrlID, nPage);
                m_nCurPage = nPage;
            }
            
            bool bUpdated = CreateTableData();

            return bUpdated;
        }

        /// <summary>
        /// Takes effect at the next rebuild; must be positive, since the page math divides by it.
        /// </summary>
        public void SetDisplayRows( int nDisplayRows )
        {
            m_nDisplayRows = nDisplayRows;
		}

        /// <summary>
        /// Stores a non-negative value as given, without changing the page.
        /// </summary>
        public void SetCurSelInternal( int nCurSel )
        {
            if (nCurSel >= 0)
                m_nSelected = nCurSel;
            else
                m_nSelected = TYPE_NOSEL;
        }

        /// <summary>
        /// Reports no selection when SFS_NOTIFYSELC is in the flags or nothing is selected;
        /// otherwise returns m_nSelected+1 and, as a side effect, switches to and rebuilds the page
        /// holding that row. Example: m_nSelected 9 with 8 rows per page gives 10 and page 2.
        /// </summary>
        public int GetCurSelInternal()
		{
			int nCurSel;

			if ((m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC) == (int)Fenmero.Global.SFS.SFS_NOTIFYSELC || m_nSelected < 0)
				nCurSel = TYPE_NOSEL;
			else
			{
				nCurSel = m_nSelected+1;
				this.SetPage((nCurSel-1)/m_nDisplayRows+1);
			}

			return nCurSel;
		}

        /// <summary>
        /// Does nothing if the value is unchanged; otherwise stores it and shows its page. Example:
        /// 17 with 8 rows per page gives page 16/8+1 = 3.
        /// </summary>
        public void SetCurSel( int nCurSel )
        {
            if (m_nSelected != nCurSel)
            {
                m_nSelected = nCurSel;

                if (m_nDisplayRows + 1 != 0)
                    SetPage((nCurSel - 1) / m_nDisplayRows + 1);
                else
                    SetPage(1);
            }
        }

        /// <summary>
        /// Places the table absolutely at x, y with width cx.
        /// </summary>
        public void SetPosition(int x, int y, int cx, int cy)
        {
            m_tab.Style["Position"] = "Absolute";
            m_tab.Style["Top"] = String.Format("{0}px", y);
            m_tab.Style["Left"] = String.Format("{0}px", x);
            m_tab.Width = cx;
        }

        public int GetCurSel()
        {
            return m_nSelected;
        }

        /// <summary>
        /// Returns 7 when SFS_NOTIFYSELC was among the flags given to CreateControl, else 6.
        /// </summary>
        public UInt16 WantEvent()
        {
            if (m_bSelChange == true)
                return 7;
            else
                return 6;
        }

        /// <summary>
        /// Counts visible columns before nCol, giving the cell index within a rendered row, since
        /// hidden columns produce no cell. Example: widths 0, 10, 0, 20 map column 3 to cell 1.
        /// </summary>
        int MapCol( int nCol ) // map up formgen col till fenmero col
        {
            // detta mappningsverk är ej helt genomtänkt för alla kolltyper, speciellt inte för
            // sådana som ej visas, men eftersom vi först kollar in checkbox-kontrollerna gäller
            // det bara i mitt fall...

            int i;
            int nOnly = 0;

            for (i = 0; i < nCol; i++)
            {
					if (m_desc[i].nWidth != 0)
						nOnly++;
			}

			return nOnly;
        }

        // skickar tillbaks datan
        public string SyncData()
        {
            // Copies each checkbox state on the current page into m_sItems as J or N; if anything
            // changed it returns the whole array, header included, as one string, otherwise null,
            // as also when no data was set.
            int nIndex, nStop, nModified;
            string t, sNewItems;
            bool bModified = false;

            if (m_sItems == null)
                return null;

            // nIndex = starten i m_sItems
            nIndex = m_nDisplayRows * (m_nCurPage-1) * m_nCols;

            // nIndex omits the header; the loops start at 1, so nModified*m_nCols skips it and
            // table row 0 is the header row. nStop counts real data rows on this page: a full
            // page, the remainder on the last page, or all rows when they fit on one. Example: 10
            // rows, 8 per page, page 2 gives 2.
            if (m_nDisplayRows < m_nRows)
            {
                nStop = m_nDisplayRows;

                if (m_nCurPage == m_nTotalPages)
                {
                    nStop = m_nRows % m_nDisplayRows;
                    if (nStop == 0)
                        nStop = m_nDisplayRows;
                }
            }
            else
                nStop = m_nRows;

            for (nModified = 1; nModified <= nStop; nModified++)
            {
                for (int nCol = 0; nCol < m_nCols; nCol++)
                {
                    if (FindColType(nCol) == TYPE_CHECK)
                    {
                        t = m_sItems[nIndex+nModified*m_nCols+nCol];

                        int mappedCol = MapCol(nCol);

                        // The cell is found through MapCol because hidden columns have no cell;
                        // the checkbox must be the cell's first control.
                        CheckBox cb = (CheckBox)m_tab.Rows[nModified].Cells[mappedCol].Controls[0];

                        // The stored J, N or empty text is compared with the box, and only a real
                        // change is written.
                        if ((cb.Checked == true && (t == "N" || t == "")) ||
                            (cb.Checked == false && t == "J"))
                        {
                            if (cb.Checked == true)
                                m_sItems[nIndex+nModified*m_nCols+nCol] = "J";
                            else
                                m_sItems[nIndex+nModified*m_nCols+nCol] = "N";

							bModified = true;
                        }
                    }
                }
            }

            if (bModified == true)
            {
                // Output is a prefix of eight spaces, then every entry followed by a NUL
                // character.
                sNewItems = "        ";

                for (nModified = 0; nModified < m_nRows + 1; nModified++)
                {
                    for (int nCol = 0; nCol < m_nCols; nCol++)
                    {
                        sNewItems += m_sItems[nModified*m_nCols+nCol];
                        sNewItems += (char)0x00;
                    }
                }

                return sNewItems;
            }
            else
                return null;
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(Page_Load);
		}
		#endregion

		
        #endregion
    }
}
