/*
 * Draws a horizontal strip of tab links as a table that adds itself to a page placeholder.
 * CreateControl must be called first, since it sets the row and parent that the other methods use.
 * SetTabs then parses a comma-separated spec, adds one tab per name through AddTab and selects the
 * first. Each tab is a nested table of one-pixel image cells styled hili or shad around a
 * LinkButton, and selection is shown only by swapping CSS classes.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QUARARIX
{
	/// <summary>
	/// Summary description for TabControl.
	/// </summary>
	public class TabControl : Table
	{
		Table m_tab;
		TableRow m_row;
		int m_nTabs;
		int m_nCnt;
		int m_nCtrlID;
		int m_nSelected;
		PlaceHolder m_parent;

		public TabControl()
		{
			m_nCnt = 0;
			m_nSelected = -1;
		}
		public void SetVisible(bool bVisible)
		{
			m_tab.Visible = bVisible;
		}
		public int GetCurSel()
		{
			return( m_nSelected );
		}
		/// <summary>
		/// Tabs are numbered from 1 and cell 0 of the row is the left margin, so tab n is cell n.
		/// The old tab gets its link and bottom shade classes back, and the new one loses its
		/// bottom shade. Out-of-range values are ignored.
		/// </summary>
		public void SetCurSel( int nSel )
		{
			if (nSel >= 1 && nSel <= m_nCnt) {
				if (m_nSelected != -1) {
					TableCell cell = m_tab.Rows[0].Cells[m_nSelected];
					Table celltable = (Table)cell.Controls[0];
					LinkButton lb = (LinkButton)celltable.Rows[1].Cells[1].Controls[0];
					lb.CssClass = "tab";
					celltable.Rows[2].Cells[1].CssClass="shad";
					celltable.Rows[2].Cells[2].CssClass="shad";
				}
				m_nSelected = nSel;
				TableCell cell1 = m_tab.Rows[0].Cells[m_nSelected];
				Table celltable1 = (Table)cell1.Controls[0];
				LinkButton lb1 = (LinkButton)celltable1.Rows[1].Cells[1].Controls[0];
				lb1.CssClass = "tabsel";
				celltable1.Rows[2].Cells[1].CssClass="";
				celltable1.Rows[2].Cells[2].CssClass="";
			}
		}
		/// <summary>
		/// Swaps in an empty row and resets the counters so SetTabs can rebuild the strip; needs
		/// CreateControl to have set m_row.
		/// </summary>
		private void ClearAll()
		{
			m_tab.Rows.Remove( m_row );
			m_row = new TableRow();
			m_tab.Rows.Add( m_row );
			m_nCnt=0;
			m_nSelected = -1;
			m_nTabs=0;
		}
		public void SetTabs( string sTabStr )
		{
			int pos;
			string sTab;
			string sFlags="0";
			string sDisabled="0";
			int nDisabled=0;
			ClearAll();
			// The text after the last comma is a "count mask" pair, e.g. "&File,&&Edit,3 2" allows
			// at most 3 tabs with disabled mask 2. It is cut from the name list even without a
			// space, and then the limit stays 1.
			pos = sTabStr.LastIndexOf(',');
			m_nTabs=1;
			
			if (pos != -1) {
				sFlags = sTabStr.Substring( pos+1 );
				sTabStr = sTabStr.Substring( 0, pos );
				pos = sFlags.IndexOf(' ');
				if (pos != -1) {
					sDisabled = sFlags.Substring(pos+1);
					sFlags = sFlags.Substring( 0, pos );
					try {
						m_nTabs = int.Parse( sFlags );
						nDisabled = int.Parse( sDisabled );
					} catch(System.FormatException) {
						// A non-numeric count or mask falls back to one tab with none disabled.
						m_nTabs=1;
						nDisabled = 0;
					}
				}
			}

			// Stops when the names run out or the count from the spec is reached.
			do {
				pos = sTabStr.IndexOf(',',0);
				if (pos != -1) {
					sTab = sTabStr.Substring( 0, pos );
					sTabStr = sTabStr.Substring( pos+1 );
				} else
					sTab = sTabStr;
				// Single ampersands are dropped and doubled ones become one literal ampersand, so
				// "&&Edit" shows as "&Edit".
				sTab = sTab.Replace("&&","@@@");
				sTab = sTab.Replace("&","");
				sTab = sTab.Replace("@@@","&");
				bool bDisabled = false;
				// Bit k of the mask disables tab k counting from 0, because it is read before
				// AddTab increments m_nCnt; with mask 2 only the second tab is disabled.
				int mask = ( 1 << m_nCnt );
				bDisabled = (nDisabled & mask) == mask;
				AddTab( sTab, false, bDisabled );
			} while( pos != -1 && m_nCnt < m_nTabs);
			SetCurSel( 1 );
		}
		public void CreateControl( PlaceHolder parent, int nCtrlID )
		{

			m_tab = this;

			m_nTabs = 0;
			m_nCtrlID = nCtrlID;
			m_tab.CellPadding = 0;
			m_tab.CellSpacing = 0;
			if( !Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice && 
				Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
				m_tab.Style["margin-top"]="2px";
			m_row = new TableRow();
			m_tab.Rows.Add( m_row );

			parent.Controls.Add( m_tab );
			m_parent = parent;
		}
		private void AddHili( TableRow row, string sClass )
		{
			Image img;

			TableCell cell = new TableCell();
			img = new Image();
			if (sClass != null)
				cell.CssClass = sClass;
			img.ImageUrl = "image/1pixel.gif";
			cell.Controls.Add(img);
			row.Cells.Add( cell );

		}
		private void AddLink( TableRow row, string sTabName, bool bSelected, bool bDisabled )
		{
			LinkButton link;

			string url = HttpContext.Current.Request.ServerVariables["URL"];
			int pos = url.LastIndexOf( '/' );
			if (pos > 0)
				url = url.Substring( pos+1 );
			else
				url = "quararix.aspx";

			TableCell linkcell = new TableCell();
			linkcell.Wrap = false;
			link = new LinkButton();
			if (!bDisabled) {
				if (!bSelected )
					link.CssClass = "tab";
				else
					link.CssClass = "tabsel";
			} else
				link.CssClass = "tabdis";
			link.Text = "&nbsp;"+sTabName+"&nbsp;&nbsp;";

			linkcell.Controls.Add(link);
			row.Cells.Add( linkcell );

			// m_nCnt is already incremented here, so IDs read "control,tab" with 1-based tabs,
			// e.g. "4,2" for the second tab of control 4.
			link.ID = m_nCtrlID.ToString() + "," + m_nCnt.ToString();
			if (!bDisabled) {
				// dynamic event only
				MainForm mainform = (MainForm) m_parent.Page;
				// Disabled tabs get no handler; the cast requires the placeholder to sit on a
				// MainForm page.
				link.Click += new System.EventHandler( mainform.Tab_Click );
			}
		}
		private void AddLeftMarg()
		{
			TableCell cell = new TableCell();
			Table margintab;
			TableRow row;
			TableCell marginCell = new TableCell();

			margintab = new Table();
			row = new TableRow();
			margintab.CellPadding = 0;
			margintab.CellSpacing = 0;

			cell.Controls.Add(margintab);
			margintab.Rows.Add(row);
			AddHili( row, null );

			row = new TableRow();
			margintab.Rows.Add(row);
			marginCell = new TableCell();
			marginCell.Text  = "&nbsp;&nbsp;";
			row.Cells.Add(marginCell);

			row = new TableRow();
			margintab.Rows.Add(row);
			AddHili( row, "shad" );

			m_row.Cells.Add( cell );

		}
		private void AddRightMarg()
		{
			TableCell cell = new TableCell();
			Table margintab;
			TableRow row;
			TableCell marginCell = new TableCell();

			margintab = new Table();
			row = new TableRow();
			margintab.CellPadding = 0;
			margintab.CellSpacing = 0;
			margintab.Attributes["width"]="100%";

			// The right margin takes all remaining width so the tabs stay packed to the left.
			cell.Width = Unit.Percentage(100);
			cell.Controls.Add(margintab);
			margintab.Rows.Add(row);
			AddHili( row, null );

			row = new TableRow();
			margintab.Rows.Add(row);
			marginCell = new TableCell();
			marginCell.Text  = "&nbsp;&nbsp;";
			row.Cells.Add(marginCell);

			row = new TableRow();
			margintab.Rows.Add(row);
			AddHili( row, "shad" );

			m_row.Cells.Add( cell );

		}
		public void AddTab( string sTabName, bool bSelected, bool bDisabled )
		{
			TableCell tabcell = new TableCell();
			m_nCnt++;
			if (m_nCnt == 1)		// Add left margin
				AddLeftMarg();
			// Only the first tab passed as selected takes effect, and a tab is also drawn selected
			// when m_nSelected already holds its number.
			if( m_nSelected != -1 )
				bSelected = false;
			if (bSelected || m_nSelected == m_nCnt) {
				m_nSelected = m_nCnt;
			}

			TableCell linkcell = new TableCell();
			Table linktab = new Table();
			TableRow linkrow = new TableRow();
			linktab.CellPadding = 0;
			linktab.CellSpacing = 0;

			// North hilite's
			tabcell.Controls.Add(linktab);
			linktab.Rows.Add(linkrow);

			AddHili(linkrow,"hili");
			AddHili(linkrow,"hili");
			AddHili(linkrow,"hili");

			// LINK
			linkrow = new TableRow();
			linktab.Rows.Add(linkrow);
			AddHili(linkrow,"hili");
			AddLink( linkrow, sTabName, m_nSelected == m_nCnt, bDisabled );
			AddHili(linkrow,"shad");

			// south hilite's
			linkrow = new TableRow();
			linktab.Rows.Add(linkrow);
			AddHili(linkrow,"hili");
			if (m_nSelected != m_nCnt) {
				AddHili(linkrow,"shad");
				AddHili(linkrow,"shad");
			}
			else {
				AddHili(linkrow,null);
				AddHili(linkrow,null);
			}


			m_row.Cells.Add( tabcell );
			// The closing margin is added only after the tab whose number equals m_nTabs.
			if (m_nCnt == m_nTabs) {
				AddRightMarg();
			}
		}
		/// <summary>
		/// Reads the posted ID and TAB parameters. When ID matches this control, it records TAB as
		/// the selection without restyling, and it always returns false. Non-numeric values make
		/// int.Parse throw.
		/// </summary>
		public bool Clicked()
		{
			string sIdx;

			sIdx = "ID";
			sIdx = m_parent.Page.Request.QueryString[sIdx];
			sIdx = m_parent.Page.Request.Params["ID"];
			if (sIdx != null) {
				if( int.Parse(sIdx) == m_nCtrlID) {
					sIdx = m_parent.Page.Request.Params["TAB"];
					m_nSelected = int.Parse(sIdx);
				}
			}
			return false;
		}
	}
}
