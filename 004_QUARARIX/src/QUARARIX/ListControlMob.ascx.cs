/*
 * Renders a flat string array as a paged HTML table inside an ASP.NET user control, with link,
 * checkbox, text box and image cells driven by a column description. CreateControl must run first:
 * it stores the control and dialog ids, narrows the selection flags, keeps only the description
 * entries for this control and restores the current page from the session. SetData then takes the
 * items, whose first m_nCols entries are header captions and whose remaining entries are row-major
 * cells, and counts rows and pages. It then rebuilds the rows of the current page through
 * CreateRows and AddCellContent. Paging and selection methods store the page in the session and
 * rebuild, while SyncData copies posted checkbox states back into the items and returns them
 * joined when any changed.
 */
namespace QUARARIX
{
	using System;
	using System.Drawing;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Diagnostics;

	/// <summary>
	///	Paged list control rendered as an HTML table.
	/// </summary>
	public class ListControlMob : System.Web.UI.UserControl
	{
		/// <summary>
		/// Maximum number of numbered page links in the footer; CreateControl lowers it to 7 for
		/// small devices.
		/// </summary>
		private const int DISPLAYLINKS_DEF = 15;
		private int DISPLAYLINKS = DISPLAYLINKS_DEF;

		/// <summary>
		/// Cell kinds matched against each description entry's nType; TYPE_NOSEL doubles as the
		/// no-selection value of m_nSelected.
		/// </summary>
		private const int	TYPE_TEXT	=  0;
		private const int	TYPE_LINK	=  1;
		private const int	TYPE_CHECK	=  4;
		private const int	TYPE_BITMAP	=  8;
		private const int	TYPE_EDIT	=  3;	// Integer format
		private const int	TYPE_HIDDEN	= -1;	// Not displayed
		private const int	TYPE_NOSEL	= -2;	// Can't be selected

		public ListControlMob()
		{
		}

		/// <summary>
		/// CreateTableData clears this table before each rebuild, so its rows start with the data
		/// rows of the shown page, which SyncData relies on.
		/// </summary>
		private System.Web.UI.WebControls.Table m_tab;
		private int	m_nCtrlID;

		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;

		/// <summary>
		/// Kept to reach the hosting page, which is cast to MainForm to wire click handlers.
		/// </summary>
		private System.Web.UI.WebControls.PlaceHolder m_parent;
		/// <summary>
		/// Description entries for this control only, in their original order; an entry with nWidth
		/// 0 is a hidden column.
		/// </summary>
		private Fenmero.Structs.FenmeroGrid[] m_desc;
		private int	m_nCols;
		/// <summary>
		/// Data rows in m_sItems, header row excluded.
		/// </summary>
		private int	m_nRows;
		private int	m_nDisplayRows;
		private int	m_nVisibleCols;
		private bool	m_bAsLinks;
		/// <summary>
		/// 1-based page number, restored from the session in CreateControl.
		/// </summary>
		private int	m_nCurPage;
		private int	m_nTotalPages;
		private string[] m_sItems;
		private uint	m_dwDlgID;
		private int	m_nFlags;
		/// <summary>
		/// 1-based number of the selected data row across all pages, or TYPE_NOSEL.
		/// </summary>
		private int	m_nSelected;
		/// <summary>
		/// Counter that makes LinkButton ids unique within a row; CreateRows resets it to zero at
		/// the start of each row.
		/// </summary>
		private int m_nIDWrk;
		private bool	m_bDblclk;
		private bool	m_bSelChange;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Two passes over the full description: the first counts the entries whose nCtrlID matches
		/// this control to size m_desc, the second copies them in order and counts those with
		/// nonzero width as visible. Calling it again, as SetNewDesc does, replaces the previous
		/// columns.
		/// </summary>
		private void ParseDesc(Fenmero.Structs.FenmeroGrid[] desc)
		{
			int	i;

			m_nVisibleCols	= 0;
			m_nCols	= 0;
			for ( i = 0; i < desc.Length; i++ )
				if ( desc[i].nCtrlID == m_nCtrlID )
					m_nCols++;

			m_desc  = new Fenmero.Structs.FenmeroGrid[ m_nCols ];
			int		j;
			i = j	= 0;
			for ( i = 0; i < desc.Length; i++ )
				if ( desc[i].nCtrlID == m_nCtrlID )
				{
					m_desc[j++] = desc[i];
					if ( desc[i].nWidth != 0 )
						m_nVisibleCols++;
				}
		}

		/// <summary>
		/// Must be called before any other member that uses the table or the description; it always
		/// returns true.
		/// </summary>
		public bool CreateControl(
								  System.Web.UI.WebControls.PlaceHolder parent,
								  uint dwDlgID, 
								  int nCtrlID,
								  Fenmero.Structs.FenmeroGrid[]	desc,
								  int nFlags
								 )
		{
			m_tab			= new Table();
			m_nCtrlID		= nCtrlID;
			m_dwDlgID		= dwDlgID;
			m_nFlags		= nFlags;
			m_nSelected		= TYPE_NOSEL;
			m_nDisplayRows	= 8;
			m_bDblclk = m_bSelChange = false;
			if ( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == true )
				DISPLAYLINKS = 7;

			#region Only double click
			// These tests run in order on the value left by the previous block: once
			// SFS_NOTIFYSELC is found, m_nFlags is narrowed to exactly that flag, so the later
			// tests and the SFS_SELLINKS checks see only what remains.
			if ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC ) == (int)Fenmero.Global.SFS.SFS_NOTIFYSELC )
			{
				m_bSelChange	= true;
				m_nFlags		= (int)Fenmero.Global.SFS.SFS_NOTIFYSELC;
			}

			// SFS_DBLCLICK sets m_bDblclk and also narrows m_nFlags to SFS_NOTIFYSELC.
			if ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK ) == (int)Fenmero.Global.SFS.SFS_DBLCLICK )
			{
				m_bDblclk		= true;
				m_nFlags		= (int)Fenmero.Global.SFS.SFS_NOTIFYSELC;
			}

			if ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC )	== (int)Fenmero.Global.SFS.SFS_NOTIFYSELC &&
				( m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK )	== (int)Fenmero.Global.SFS.SFS_DBLCLICK )
				m_nFlags &= (int)Fenmero.Global.SFS.SFS_DBLCLICK;
			#endregion
			
			m_tab.Attributes["width"]	= "100%";
			m_tab.CssClass			= "ListControl";
			m_tab.CellPadding		= 2;
			m_tab.CellSpacing		= 0;
			m_tab.ID				= "LC" + nCtrlID.ToString();

			m_parent		= parent;
			// The table goes into this control's own placeholder, not into parent.
			PlaceHolder1.Controls.Add( m_tab );

			ParseDesc( desc );
			// The page is kept in the session keyed by dialog and control id, so it survives
			// postbacks.
			m_nCurPage		= Global.m_cCommon[Global.GetSessionIndex()].m_session.GetListControlPage( dwDlgID, nCtrlID );

			// By De Morgan this is true when SFS_NOTIFYSELC or SFS_DBLCLICK is still set in the
			// narrowed flags, or when SFS_SELLINKS is set.
			m_bAsLinks = (! (( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC ) != (int)Fenmero.Global.SFS.SFS_NOTIFYSELC ) &&
				( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_DBLCLICK ) != (int)Fenmero.Global.SFS.SFS_DBLCLICK ))) || ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_SELLINKS ) == (int)Fenmero.Global.SFS.SFS_SELLINKS );

			return true;
		}
			
		/// <summary>
		/// Adds one header row with a caption from sItems[i] for each visible column; cells for
		/// hidden columns are created but never added, so header cells line up with the data cells
		/// AddCellContent emits.
		/// </summary>
		private void CreateHeader(string[] sItems)
		{
			TableRow	row	= new TableRow();
			m_tab.Rows.Add( row );
			row.CssClass = "ListControl-header";

			for ( int i = 0; i < m_nCols; i++ )
			{
				TableCell	cell = new TableCell();
				if ( FindColType( i ) != TYPE_HIDDEN )
				{
					row.Cells.Add( cell );
					cell.Text = sItems[i];
					cell.HorizontalAlign = FindAdjust( i );
					cell.CssClass = "ListControl-header-link";
					cell.Wrap	= false;
				}
			}
		}
		
		/// <summary>
		/// Builds the same header row as CreateHeader.
		/// </summary>
		private void CreateHeadLine(string[] sItems)
		{
			TableRow	row	= new TableRow();
			m_tab.Rows.Add( row );
			row.CssClass = "ListControl-header";

			for ( int i = 0; i < m_nCols; i++ )
			{
				TableCell	cell = new TableCell();
				if ( FindColType( i ) != TYPE_HIDDEN )
				{
					row.Cells.Add( cell );
					cell.Text = sItems[i];
					cell.HorizontalAlign = FindAdjust( i );
					cell.CssClass = "ListControl-header-link";
					cell.Wrap	= false;
				}
			}
		}

		/// <summary>
		/// Returns TYPE_HIDDEN for zero width and the declared type for any non-text column. In
		/// link mode only text columns up to the first visible text column become TYPE_LINK and
		/// later ones stay TYPE_TEXT: widths 10, 20, 30, all text, give i = 0, so column 0 is a
		/// link and columns 1 and 2 are plain text. Outside link mode text columns stay TYPE_TEXT.
		/// </summary>
		private int	FindColType(int nCol)
		{
			int	nType = m_bAsLinks == true ? TYPE_LINK : TYPE_TEXT;

			if ( nCol >= 0 && nCol < m_nCols )
			{
				if ( m_desc[nCol].nWidth == 0 )
					return TYPE_HIDDEN;
				if ( m_desc[nCol].nType != TYPE_TEXT )
					return m_desc[nCol].nType;
			}
			if ( m_bAsLinks == true )
			{
				int		i;
				// If no visible text column exists, i ends at m_nCols and no in-range column is
				// demoted.
				for ( i = 0; i < m_nCols; i++ )
					if ( m_desc[i].nType == TYPE_TEXT && m_desc[i].nWidth != 0 )
						break;
				if ( nCol > i )
					return TYPE_TEXT;
			}
			return nType;
		}

		/// <summary>
		/// Image columns get no alignment, right-aligned columns Right, and everything else,
		/// including out-of-range indexes, Left.
		/// </summary>
		private System.Web.UI.WebControls.HorizontalAlign	FindAdjust(int nCol)
		{
			if ( nCol >= 0 && nCol < m_nCols )
			{
				if ( m_desc[nCol].nType == TYPE_BITMAP )
					return HorizontalAlign.NotSet;
				if ( m_desc[nCol].nAlign == Fenmero.Global.DTA_RIGHT )
					return HorizontalAlign.Right;				
			}
			return HorizontalAlign.Left;
		}

		/// <summary>
		/// Converts a column's nWidth into its share of the sum of all widths, hidden ones counting
		/// zero, using integer division: widths 1 and 2 give "33%" and "66%". A zero total or a bad
		/// index gives "0%".
		/// </summary>
		private string	FindRelWidth(int nCol)
		{
			int	i;
			int	nTot = 0;

			for ( i = 0; i < m_nCols; i++ )
				nTot += m_desc[i].nWidth;

			if ( nCol >= 0 && nCol < m_nCols && nTot != 0 )
			{
				return string.Format( "{0}%", 100 * m_desc[nCol].nWidth / nTot );
			}
			return "0%";
		}

		/// <summary>
		/// Adds one cell for data row nRow of page index nCurRowIndex, column nCol, unless the
		/// column is hidden. The item index skips the header row: with 4 columns, 8 rows per page,
		/// page index 1, row 2 and column 3 it is 4 + 32 + 8 + 3 = 47. cellid is 44 / 4 = 11, the
		/// 1-based row number across the whole list, which goes into control ids.
		/// </summary>
		private void AddCellContent(TableRow row, string[] sItems, int nCurRowIndex, int nRow, int nCol, bool bSelected, bool bAddCSS, string sColCSS, bool bDisableLink)
		{
			TableCell		cell;
			string			sVal = "";
			MainForm		form;

			form	= (MainForm) m_parent.Page;

			bool bHide = false;

			int	index = 0;

			index = m_nCols;
			index += m_nDisplayRows * nCurRowIndex * m_nCols;
			index += nRow * m_nCols;

			int cellid = index / m_nCols;

			index += nCol;

			// Positions past the end of the items, such as the padding rows on the last page,
			// render as a non-breaking space in a plain text cell.
			if (index < sItems.Length)
				sVal = sItems[index];
			else 
			{
				sVal = "&nbsp;";
				bHide = true;
			}

			int	nType = FindColType( nCol );

			if ( nType == TYPE_HIDDEN )
				return;

			if ( bHide == true )
				nType = TYPE_TEXT;

			// NOLINK and @LCHEAD rows pass bDisableLink, so their link columns render as text.
			if ( bDisableLink	 == true )
				nType = TYPE_TEXT;

			cell			= new TableCell();
			row.Cells.Add( cell );

			if ( m_desc[nCol].nAlign == Fenmero.Global.DTA_RIGHT )
				cell.Style.Add("text-align","right");

			// Rows marked with LCODD, LCEVEN or @LC prefixes pass false here and skip the width,
			// wrap and class settings.
			if ( bAddCSS == true )
			{
				cell.Attributes["width"]	= FindRelWidth( nCol );
				cell.Wrap		= false;
				cell.HorizontalAlign = FindAdjust( nCol );
				cell.CssClass = "ListcontrolTD";
			}

			// A non-empty class from CreateRows overrides ListcontrolTD.
			if ( sColCSS.Length > 0 )
			{
				cell.CssClass = sColCSS;
			}
			int		start, end;

			// A "[[...]]" marker supplies a CSS width for the cell and is cut out of the text;
			// "ab[[40px]]cd" becomes "abcd" with width 40px.
			start	= sVal.IndexOf( "[[" );
			end		= sVal.IndexOf( "]]" );

			if ( start != -1 && end != -1 )
			{
				string	sWidth = sVal.Substring( start + 2, end - start - 2 );
				cell.Style.Add( "width", sWidth );
				sVal = sVal.Substring( 0, start ) + sVal.Substring( end + 2 );
			}

			// A "{{n}}" marker sets the column span and is removed only when n parses as an
			// integer; otherwise the text keeps it and the span is left unchanged.
			start	= sVal.IndexOf( "{{" );
			end		= sVal.IndexOf( "}}" );

			if ( start != -1 && end != -1 )
			{
				int	width = -1;
				try
				{
					width = int.Parse( sVal.Substring( start + 2, end - start - 2 ) );
					sVal = sVal.Substring( 0, start ) + sVal.Substring( end + 2 );
				}
				catch {}
				if ( width >= 0 )
					cell.ColumnSpan = width;
			}

			if ( nType == TYPE_LINK )
			{
				if ( sVal.Equals( "" ) || sVal.Equals( "&nbsp;" ) )
				{
					cell.Text = sVal;
				}
				else
				{

					LinkButton	link	= new LinkButton();

					// With SFS_SELLINKS the whole cell also gets an onclick taken from a hidden
					// column of the row, or an empty one when GetClickCommand finds none.
					if ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_SELLINKS ) == (int)Fenmero.Global.SFS.SFS_SELLINKS )
						cell.Attributes.Add( "onclick", this.GetClickCommand( sItems, nCurRowIndex, nRow ) );


					// Plain values become a LinkButton whose id encodes control, row and the
					// per-row counter and whose click goes to MainForm.ListControl_Click; values
					// that already contain an anchor are written into the cell as HTML instead.
					if ( sVal.IndexOf( "<a href") == -1 )
					{
						cell.Controls.Add( link );
						link.Text	= sVal;
						link.ID		= "C" + m_nCtrlID.ToString() + "_" + cellid.ToString() + "_" + m_nIDWrk.ToString();
						this.m_nIDWrk ++;
						link.Click	+= new System.EventHandler(form.ListControl_Click);
					}
					else
					{
						string str = sVal;
						int i = sVal.IndexOf("=" );
						if ( i > -1 )
						{
							int j = sVal.IndexOf("=", i + 1 );
							if ( j > -1 )
							{
								int k = sVal.IndexOf(">", j);
								string strVal = sVal.Substring(j+1, k - j - 1 );
								str = sVal.Substring(0, j+1) + strVal + sVal.Substring( k ) ;
							}
						}
						cell.Text = str;
					}
				}
			}
			else 
				if ( nType == TYPE_CHECK )
				{
					// The checkbox is only added when nRow is above zero, so the first row of each
					// page gets an empty cell; SyncData skips cells without controls.
					if ( nRow > 0 )
					{
						CheckBox	check	= new CheckBox();
						cell.Attributes["align"] = "center";
						cell.Controls.Add( check );
						// "J" checks the box; any other value leaves it clear.
						if ( sVal == "J" )
							check.Checked	= true;
						check.Text		= "";
						// The id pattern X<control>_<row>_<column> lets the posted value be found
						// for this cell; the text box below uses the same pattern.
						check.ID		= "X" + m_nCtrlID.ToString() + "_" + cellid.ToString() + "_" + nCol.ToString();
					}
				}
				else
					if ( nType == TYPE_EDIT )
					{
						TextBox		text	= new TextBox();
						cell.Attributes["align"] = "center";
						cell.Controls.Add( text );
						text.Text		= sVal;
						text.ID		= "X" + m_nCtrlID.ToString() + "_" + cellid.ToString() + "_" + nCol.ToString();
					}
					else
						if ( nType == TYPE_BITMAP )
						{
							System.Web.UI.WebControls.Image		image	= new System.Web.UI.WebControls.Image();
							cell.Attributes["align"] = "center";
							cell.Controls.Add( image );
							// An empty file name hides the image; otherwise the name is resolved
							// under lcimage through the session's URL helper.
							if ( sVal.Length == 0 )
								image.Visible = false;
							else
							{
								image.ImageUrl	= Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL( "lcimage/" + sVal );
							}
							image.AlternateText	= "";
						}
						else
							if ( nType == TYPE_TEXT )
							{
								cell.Text		= sVal;
							}
		}

		/// <summary>
		/// Renders the content of an LCHEAD row: a spacer cell of four non-breaking spaces, then
		/// one cell with the value at column nCol, which CreateRows passes as 2. Both cells copy
		/// the row's background color inline by its Name.
		/// </summary>
		private void AddHeaderCell(TableRow row, string[] sItems, int nCurRowIndex, int nRow, int nCol, bool bSelected)
		{
			TableCell		cell;
			string			sVal = "";

			bool bHide = false;

			int	index = 0;

			index = m_nCols;
			index += m_nDisplayRows * nCurRowIndex * m_nCols;
			index += nRow * m_nCols;

			int cellid = index / m_nCols;

			index += nCol;

			if (index < sItems.Length)
				sVal = sItems[index];
			else 
			{
				sVal = "&nbsp;";
				bHide = true;
			}

			int	nType = FindColType( nCol );

			if ( nType == TYPE_HIDDEN )
				return;

			if ( bHide == true )
				nType = TYPE_TEXT;

			cell			= new TableCell();
			row.Cells.Add( cell );
			cell.Text			= "&nbsp;&nbsp;&nbsp;&nbsp;";
			if (row.BackColor != System.Drawing.Color.Empty)
			{
				cell.Style.Add("background-color", row.BackColor.Name);
			}
			cell			= new TableCell();
			row.Cells.Add( cell );
			if (row.BackColor != System.Drawing.Color.Empty)
			{
				cell.Style.Add("background-color", row.BackColor.Name);
			}
			cell.HorizontalAlign = FindAdjust( nCol );
			cell.Text		= sVal;
			if ( nType == TYPE_CHECK )
			{
				CheckBox	check	= new CheckBox();
				cell.Attributes["align"] = "center";
				cell.Controls.Add( check );
				if ( sVal == "J" )
					check.Checked	= true;
				check.Text		= "";
				check.ID		= "X" + m_nCtrlID.ToString() + "_" + cellid.ToString() + "_" + nCol.ToString();
			}
			else
				if ( nType == TYPE_BITMAP )
				{
					System.Web.UI.WebControls.Image		image	= new System.Web.UI.WebControls.Image();
					cell.Attributes["align"] = "center";
					cell.Controls.Add( image );
					if ( sVal.Length == 0 )
						image.Visible = false;
					else
					{
						image.ImageUrl	= Global.m_cCommon[Global.GetSessionIndex()].m_gen.MakeImageURL( "lcimage/" + sVal );
					}
					image.AlternateText	= "";
				}
				else
					if ( nType == TYPE_TEXT )
					{
						cell.Text		= sVal;
					}
		}
		// End of AddHeaderCell

		private string GetClickCommand(string[] sItems, int nCurRowIndex, int nRow)
		{
			// Scans only the hidden columns of the given row and returns the first value
			// containing "javascript", or an empty string; the row offset is computed as in
			// AddCellContent.
			int	index = m_nCols;
			index += m_nDisplayRows * nCurRowIndex * m_nCols;
			index += nRow * m_nCols;

			string	sVal;

			for ( int i = 0; i < m_nCols; i++ )
			{
				if ( m_desc[i].nWidth == 0 )
				{
					if ( (index + i) < sItems.Length )
					{
						sVal = sItems[index + i];
						if ( sVal.IndexOf( "javascript") != -1 )
							return sVal;
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Returns the row's first item only when column 0 is hidden, otherwise an empty string; a
		/// row past the end also gives an empty string.
		/// </summary>
		private string GetHiddenVal(string[] sItems, int nCurRowIndex, int nRow)
		{
			string		sVal = "";

			int	index = m_nCols;
			index += m_nDisplayRows * nCurRowIndex * m_nCols;
			index += nRow * m_nCols;

			if (index < sItems.Length)
				sVal = sItems[index];
			else 
			{
				sVal = "";
			}

			int	nType = FindColType( 0 );

			if ( nType != TYPE_HIDDEN )
				return "";

			return sVal;
		}
		/// <summary>
		/// Builds m_nDisplayRows rows for page index nCurIndex, padding past the data with empty
		/// cells. A row's first item may carry a prefix that changes how the whole row renders
		/// before each column goes through AddCellContent. Once set, bAddCSS stays false for later
		/// rows, and sCustButtonColor carries over to rows whose first item is too short for the
		/// prefix checks.
		/// </summary>
		private void CreateRows(string[] sItems, int nCurIndex)
		{
			bool	bAddCSS		= true;

			string	sCustButtonColor	= "";

			for ( int i = 0; i < m_nDisplayRows; i++ )
			{
				TableRow	row	= new TableRow();
				m_tab.Rows.Add( row );
				row.ID = m_nCtrlID.ToString() + "_" + i;
				row.CssClass = "ListControlTR";
				bool	bSelected = false;

				// m_nSelected is 1-based, so with 8 rows per page selection 10 highlights row 1 of
				// page index 1; highlighting only happens outside link mode.
				if ( i + nCurIndex * m_nDisplayRows == m_nSelected - 1 )
				{
					if ( m_bAsLinks == false )
					{
						row.Style.Add("color","#ffffff");
						// Color.FromArgb(0, 0, 128) is not a known color, so Name is its ARGB hex
						// "ff000080" and Substring(2) leaves "000080".
						row.Style.Add("background-color","#" + Color.FromArgb( 0, 0, 128 ).Name.Substring( 2 ) );
						bSelected = true;
					}
				}

				m_nIDWrk	= 0;

				bool	bDisableLink = false;

				for ( int j = 0; j < m_nCols; j++ )
				{
					if ( j == 0 )
					{
						int	nOffset;

						bDisableLink = false;

						nOffset	= m_nCols;
						nOffset += m_nDisplayRows * nCurIndex * m_nCols;
						nOffset += i * m_nCols;

						nOffset += j;

						// Prefixes are only checked when the first item has at least seven
						// characters.
						if ( nOffset < sItems.Length && sItems[nOffset].Length > 6 )
						{
							// LCHEAD:<color>:... turns the row into a colored heading: the color
							// name between the colons sets BackColor, AddHeaderCell draws column
							// 2, and break skips every other column. Without a second colon the
							// row only gets the ListControlHead class and renders its cells
							// normally.
							if ( sItems[nOffset].Substring( 0, 7 ).Equals( "LCHEAD:" ) )
							{
								row.CssClass = "ListControlHead";

								string	tmpstr;

								tmpstr = sItems[nOffset];
								int index = tmpstr.IndexOf( ":", 0);
								if ( index > -1 )
								{
									tmpstr = tmpstr.Substring(index + 1, tmpstr.Length - index -1);

									// Kolla efter backgrundsfärg
									int index2 = tmpstr.IndexOf( ":", 0);
									if ( index2 > -1 )
									{

										string bgColor = tmpstr.Substring(0, index2);

										System.Console.WriteLine(bgColor);
										
										row.BackColor = System.Drawing.Color.FromName(bgColor);
										row.ForeColor = System.Drawing.Color.FromName("#FFFFFF");
										AddHeaderCell(row, sItems, nCurIndex, i, j+2, bSelected);
										break;
									}
								}
							}
							else
							{
								sCustButtonColor = "";
								// LCSUBL:<widths>:... replaces the row with a nested table: widths
								// are percentages separated by semicolons, and the cell texts come
								// from the row's third item split on tabs, which must hold at
								// least as many parts as there are widths. "LCSUBL:30;70:" with
								// "a\tb" gives cells a at 30% and b at 70%.
								if (sItems[nOffset].Substring( 0, 7 ).Equals( "LCSUBL:" ) )	// SubList
								{
									row.CssClass = "";

									string[] nodes;
									char	sepsemikolon = System.Convert.ToChar(";") ;
									char	septab = System.Convert.ToChar("\t");
									string	tmpstr;
									TableCell cell;

									tmpstr = sItems[nOffset];
									int index = tmpstr.IndexOf( ":", 0);
									if ( index > -1 )
									{
										tmpstr = tmpstr.Substring(index + 1, tmpstr.Length - index -1);
										int index2 = tmpstr.IndexOf( ":", 0);
										if ( index2 > -1 )
										{
											string colwidths = tmpstr.Substring(0, index2);

											nodes  = colwidths.Split(sepsemikolon);

											// Kolumnerna
											string[] subnodes = sItems[nOffset + 2].Split(septab);

											// Skapa litta tabell som ritas som param 0
											tmpstr = "<table width='100%' border='0' cellpadding='0' cellspacing='0'><tr>";

											for ( int ipos = 0; ipos < nodes.Length; ipos ++ )
											{
												tmpstr += "<td width='" + nodes[ipos] + "%'>" + subnodes[ipos] + "</td>";
											}

											tmpstr += "</tr></table>";

											cell	= new TableCell();
											row.Cells.Add( cell );
											cell.Text			= "&nbsp;&nbsp;&nbsp;&nbsp;";

											cell	= new TableCell();
											row.Cells.Add( cell );
											cell.Text			= tmpstr;

											break;
										}
									}
								}


								// LCODD and LCEVEN set striped row classes and give cells the
								// LCColTD class, unless the character after the prefix is '2', as
								// in LCODD2, which leaves cells without a custom class.
								if ( sItems[nOffset].StartsWith( "LCODD") )
								{
									row.CssClass = "ListControlTROdd";
									bAddCSS		= false;
									sCustButtonColor = "LCColTD";
									if ( sItems[nOffset][5] == '2' )
										sCustButtonColor = "";
								}
								else
									if ( sItems[nOffset].StartsWith( "LCEVEN" ) )
									{
										row.CssClass = "ListControlTREven";
										bAddCSS		= false;
										sCustButtonColor = "LCColTD";
										if ( sItems[nOffset][6] == '2' )
											sCustButtonColor = "";
									}

								// NOLINK: anywhere in the first item renders this row's link
								// columns as text.
								if ( sItems[nOffset].IndexOf( "NOLINK:") != -1 )
									bDisableLink	= true;

								// @LC<class>:... uses the text between '@' and the first colon as
								// both row and cell class, so "@LCRED:" gives class "LCRED"; an
								// item starting with @LCHEAD in any letter case also disables
								// links.
								if ( sItems[nOffset].Substring( 0, 3 ).Equals( "@LC" ) )
								{
									int		nColon	= sItems[nOffset].IndexOf( ":" );
									if ( nColon > 0 )
									{
										row.CssClass = sItems[nOffset].Substring( 1, nColon - 1);
										sCustButtonColor = row.CssClass;
									}

									bAddCSS		= false;

									if ( sItems[nOffset].Substring( 0, 7 ).ToUpper().Equals( "@LCHEAD" ) )
									{
										bDisableLink = true;
									}
								}
							}
						}
					}
					// Runs for every column unless an LCHEAD or LCSUBL row broke out above.
					AddCellContent(row, sItems, nCurIndex, i, j, bSelected, bAddCSS, sCustButtonColor, bDisableLink );
				}
			}
		}	

		/// <summary>
		/// True when at least one column is right-aligned and not an image, which are the columns
		/// SumCol totals.
		/// </summary>
		private bool WantSum(string[] sItems)
		{
			int	i;
			bool	bSum = false;

			for ( i = 0; i < m_nCols; i++ )
			{
				if ( m_desc[i].nAlign == Fenmero.Global.DTA_RIGHT && m_desc[i].nType != TYPE_BITMAP )
					bSum = true;
			}

			return bSum;
		}

		/// <summary>
		/// Totals the column over all m_nRows data rows, not only the shown page; other columns
		/// give "&amp;nbsp;".
		/// </summary>
		private string SumCol(string[] sItems, int nCol)
		{
			int	i;
			string	sSum = "&nbsp;";

			if ( nCol < 0 || nCol >= m_nCols ||
				m_desc[nCol].nAlign != Fenmero.Global.DTA_RIGHT ||
				m_desc[nCol].nType == TYPE_BITMAP )
				return sSum;

			double	dRes = 0.0;
			string		sVal;
			double		dVal;
			int			nOffset;

			for ( i = 0; i < m_nRows; i++ )
			{
				nOffset = m_nCols + i * m_nCols;
				nOffset += nCol;

				if ( nOffset < sItems.Length )
				{
					sVal	= sItems[nOffset];
					try
					{
						// Commas are removed and the dot becomes a comma before double.Parse with
						// the current culture, so "1,234.50" is parsed as "1234,50", which reads
						// as 1234.5 in a culture whose decimal separator is a comma.
						sVal = sVal.TrimStart();
						sVal = sVal.Replace( ",", "" );
						sVal = sVal.Replace( '.', ',' );
						dVal = double.Parse( sVal );
					} 
					catch ( System.FormatException e )
					{
						if ( e.Source != null )
							Debug.WriteLine("SumCol " + e.Source);
						dVal	= 0.0;
					}
					dRes += dVal;
				}
			}

			// The total is formatted with two decimals in the current culture.
			return string.Format("{0:f}", dRes );
		}

		private void CreateSum(string[] sItems, int nIndex)
		{
			TableRow	row	= new TableRow();
			int	i;
			string	sSum;
			TableCell		cell;

			// Skipped on small devices or when no column is summable; otherwise one sum cell is
			// added per visible column.
			if ( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == true || this.WantSum( sItems ) == false )
				return;

			m_tab.Rows.Add( row );

			for ( i = 0; i < m_nCols; i++ )
			{
				if ( FindColType( i ) == TYPE_HIDDEN )
				{
					continue;
				}

				sSum			= SumCol( sItems, i );
				cell			= new TableCell();
				row.Cells.Add( cell );
				cell.CssClass			= "ListControl-sum";
				cell.Text	= sSum;
			}
		}

		/// <summary>
		/// Appends the sum row, then a footer row with two cells: the first spans m_nVisibleCols -
		/// 1 columns and holds a nested table with the page label, back and forward buttons and
		/// numbered page links, the second holds first and last page links. Every button posts back
		/// to a MainForm handler, which reads its id.
		/// </summary>
		private void CreateFoot(string[] sItems, int nIndex)
		{
			TableRow	row	= new TableRow();
			int			nTotalPages = m_nTotalPages;

			CreateSum( sItems, nIndex );

			MainForm	form	 = (MainForm)m_parent.Page;

			m_tab.Rows.Add( row );

			TableCell		cell	= new TableCell();
			row.Cells.Add( cell );

			cell.ColumnSpan	= m_nVisibleCols - 1;
			cell.CssClass	= "ListControl-foot";

			Table tabFoot	= new Table();
			tabFoot.CellPadding	= 0;
			tabFoot.CellSpacing	= 0;

			// Foot table
			tabFoot.ID		= "F" + m_nCtrlID.ToString();
			cell.Controls.Add( tabFoot );
			LinkButton linkP;
			TableRow row2	= new TableRow();

			// Next and Prev Links
			ImageButton linkFwd, linkBack;
			
			tabFoot.Rows.Add( row2 );
			TableCell celltmp;

			celltmp			= new TableCell();
			row2.Cells.Add( celltmp );
			celltmp.Text	= "Sid " + m_nCurPage.ToString() + " av " + nTotalPages.ToString(); 
			celltmp.CssClass= "ListControl-foot-cell";

			int	nDispLinks	= DISPLAYLINKS;	// Max number of page links

			linkBack			= new ImageButton();
			celltmp			= new TableCell();
			row2.Cells.Add( celltmp );
			celltmp.Controls.Add( linkBack );

			celltmp.CssClass	= "ListControl-foot-cell";
			linkBack.ImageUrl	= "image/lcleft.gif";
			linkBack.ToolTip	= "Förra sidan";
			// The target page is encoded in the id after the underscore: on page 1 the back button
			// ends in _0 and the forward button in _2.
			linkBack.ID			= "F" + m_nCtrlID.ToString() + "_" + ( m_nCurPage - 1).ToString( );
			linkBack.Click		+= new System.Web.UI.ImageClickEventHandler( form.ListControlImage_Click );

			linkFwd			= new ImageButton();
			celltmp			= new TableCell();
			row2.Cells.Add( celltmp );
			celltmp.Controls.Add( linkFwd );
			celltmp.CssClass	= "ListControl-foot-cell";

			linkFwd.ImageUrl	= "image/lcright.gif";
			linkFwd.ToolTip	= "Nästa sida";
			linkFwd.ID			= "N" + m_nCtrlID.ToString() + "_" + ( m_nCurPage + 1).ToString( );
			linkFwd.Click		+= new System.Web.UI.ImageClickEventHandler( form.ListControlImage_Click );

			int		i, j, k;

			// At most nDispLinks numbered links are shown.
			if ( nTotalPages > nDispLinks)
				nTotalPages = nDispLinks;

			for ( i = 0; i < nTotalPages; i++ )
			{
				linkP			= new LinkButton();
				celltmp			= new TableCell();
				row2.Cells.Add( celltmp );
				celltmp.Controls.Add( linkP );
				celltmp.CssClass	= "ListControl-foot-cell";

				k	= m_nTotalPages;

				// When all pages fit or the current page is among the first three, the links are 1
				// to n. Otherwise the window starts three before the current page, so 40 pages, 15
				// links and page 10 give 7 to 21, unless that runs past the end, when the last
				// nDispLinks pages are shown: page 38 gives 26 to 40.
				if ( k <= nDispLinks || m_nCurPage <= 3 )
					j = i + 1;
				else
				{
					if ( ( m_nCurPage - 3 ) <= k - nDispLinks )
						j	= i + m_nCurPage - 3;
					else
						j	= k - nDispLinks + i + 1;

				}

				if ( m_nCurPage == j )
				{
					celltmp.CssClass	= "ListControl-foot-cell-hilight";
				}

				linkP.Text	= string.Format("{0}", j );
				linkP.ToolTip   = string.Format( "Sidan {0} av {1}", j, k );
				// The id carries the slot position i + 1, not the page number j.
				linkP.ID			= "P" + m_nCtrlID.ToString() + "_" + (i+1).ToString( );
				linkP.Click		+= new System.EventHandler(form.ListControl_Click);
			}

			tabFoot		= new Table();
			cell			= new TableCell();
			// The full page count is restored for the last-page link id.
			nTotalPages		= m_nTotalPages;
			tabFoot.CellPadding = 1;
			tabFoot.CellSpacing = 1;
			row.Cells.Add( cell );
			cell.CssClass = "ListControl-foot";
			cell.Attributes["align"]	= "right";
			cell.Controls.Add( tabFoot );
			row2			= new TableRow();
			tabFoot.Rows.Add( row2 );
			linkP			= new LinkButton();
			celltmp			= new TableCell();
			row2.Cells.Add( celltmp );
			celltmp.Controls.Add( linkP );
			if ( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false )
			{
				linkP.Text   = "<img src='image/gofirst.gif' border='0'>";
			}
			else
			{
				linkP.Text   = "Första";
			}
			// The first-page link id ends in _1 and the last-page link id in the total page count.
			linkP.ID		= "X" + m_nCtrlID.ToString( ) + "_1";
			linkP.Click		+= new System.EventHandler(form.ListControl_Click);

			if ( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false )
			{
				celltmp			= new TableCell();
				row2.Cells.Add( celltmp );
				celltmp.Text	= "&nbsp;|&nbsp;";
			}
			linkP			= new LinkButton();
			celltmp			= new TableCell();
			row2.Cells.Add( celltmp );
			celltmp.Controls.Add( linkP );
			if ( Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice == false )
			{
				linkP.Text  = "<img src='image/golast.gif' border='0'>";
			}
			else
			{
				linkP.Text  = "Sista";
			}
			linkP.ID		= "Y" + m_nCtrlID.ToString( ) + "_" + nTotalPages.ToString();
			linkP.Click		+= new System.EventHandler(form.ListControl_Click);
		}

		/// <summary>
		/// Derives row and page counts from the items: with 4 columns and 41 items there are 41 / 4
		/// - 1 = 9 data rows, and with 8 rows per page 9 / 8 = 1 plus one for the remainder gives 2
		/// pages. Returns false without touching the table when no columns are described.
		/// </summary>
		private bool CreateTableData()
		{
			if ( m_nCols <= 0 )
				return false;

			m_nRows			= m_sItems.Length / m_nCols - 1;
			m_nTotalPages	= m_nRows / m_nDisplayRows;
			if ( m_nRows % m_nDisplayRows != 0 )
				m_nTotalPages++;

			m_tab.Rows.Clear( );

			CreateRows( m_sItems, m_nCurPage - 1 );

			return true;
		}

		public bool SetData(string[] sItems)
		{
			m_sItems = sItems;

			return CreateTableData( );
		}

		/// <summary>
		/// Replaces the columns without rebuilding; the table shows the new description after the
		/// next SetData or SetPage.
		/// </summary>
		public void SetNewDesc(Fenmero.Structs.FenmeroGrid[] griddesc)
		{
			ParseDesc( griddesc );
		}

		public int GetCols()
		{
			return m_nCols;
		}

		/// <summary>
		/// Out-of-range pages, including any page before data is set, are ignored, but the table is
		/// still rebuilt for the current page.
		/// </summary>
		public bool SetPage(int nPage)
		{
			if ( nPage > 0 && nPage <= m_nTotalPages )
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetListControlPage( m_dwDlgID, m_nCtrlID, nPage );
				m_nCurPage	= nPage;
			}
			return CreateTableData( );
		}

		/// <summary>
		/// Takes effect on the next rebuild and in later page calculations.
		/// </summary>
		public void SetDisplayRows(int nDisplayRows)
		{
			m_nDisplayRows	= nDisplayRows;
		}

		public void SetCurSelInternal(int nCurSel)
		{
			if (nCurSel >= 0)
				m_nSelected = nCurSel;
			else
				m_nSelected = TYPE_NOSEL;
		}

		/// <summary>
		/// Returns TYPE_NOSEL when SFS_NOTIFYSELC is set in the narrowed flags or nothing is
		/// selected. Otherwise it returns m_nSelected + 1 and moves to that row's page: m_nSelected
		/// 9 with 8 rows per page gives 10 and page 9 / 8 + 1 = 2.
		/// </summary>
		public int GetCurSelInternal()
		{
			int	nRes;

			if ( ( ( m_nFlags & (int)Fenmero.Global.SFS.SFS_NOTIFYSELC ) != (int)Fenmero.Global.SFS.SFS_NOTIFYSELC &&
				m_nSelected >= 0 ) == false )
				nRes = TYPE_NOSEL;
			else
			{
				nRes = m_nSelected + 1;
				this.SetPage( ( nRes - 1 ) / m_nDisplayRows + 1 );
			}

			return nRes;
		}

		/// <summary>
		/// Only a changed value moves the page: selection 17 with 8 rows per page gives (17 - 1) /
		/// 8 + 1 = 3, and since integer division truncates toward zero, 0 gives page 1.
		/// </summary>
		public void SetCurSel(int nCurSel)
		{
			if ( m_nSelected != nCurSel )
			{
				m_nSelected = nCurSel;

				SetPage( ( nCurSel - 1 ) / m_nDisplayRows + 1 );
			}
		}

		/// <summary>
		/// Places the table absolutely at x, y in pixels and sets its width to cx.
		/// </summary>
		public void SetPosition(int x, int y, int cx, int cy)
		{
			m_tab.Style["Position"]	= "Absolute";
			m_tab.Style["Top"]		= string.Format( "{0}px", y );
			m_tab.Style["Left"]		= string.Format( "{0}px", x );
			m_tab.Width				= cx;
		}

		public int	GetCurSel()
		{
			return m_nSelected;
		}

		/// <summary>
		/// Returns 7 when SFS_NOTIFYSELC was set at creation, otherwise 6.
		/// </summary>
		public ushort WantEvent()
		{
			if ( this.m_bSelChange == true )
				return 7;

			return 6;
		}

		/// <summary>
		/// Converts a description column index into a cell index in a rendered row by counting
		/// visible columns before it, since hidden columns add no cell: widths 0, 10, 0, 20 map
		/// column 3 to 1.
		/// </summary>
		private int MapCol(int nCol)
		{
			int	i;
			int	index = 0;

			for ( i = 0; i < nCol; i++ )
			{
				if ( m_desc[i].nWidth != 0 )
					index++;
			}
			return index;
		}

		/// <summary>
		/// Compares each checkbox on the shown page with its item and rewrites changed values as
		/// "J" or "N", treating an empty item as unchecked. When anything changed it returns eight
		/// spaces followed by every item, header row included, each ended by a NUL character;
		/// otherwise, or when no data is set, it returns null.
		/// </summary>
		public string SyncData()
		{
			int		i, j;
			bool	bDirty = false;
			string	sVal;

			if ( m_sItems == null )
				return null;

			int	nFirst = m_nDisplayRows * ( m_nCurPage - 1 );	// the rows before the page shown

			// i is a 1-based data row number, which also skips the header in the item index i *
			// m_nCols + j.
			for ( i = nFirst + 1; i <= m_nRows && i <= nFirst + m_nDisplayRows; i++ )
			{
				for ( j = 0; j < m_nCols; j++ )
				{
					if ( this.FindColType( j ) == TYPE_CHECK )
					{
						sVal	= m_sItems[i * m_nCols + j];

						int	index	= MapCol( j );

						// Table row i - 1 - nFirst is valid because CreateTableData cleared the
						// table before CreateRows added this page's rows.
						if ( m_tab.Rows[i - 1 - nFirst].Cells[index].Controls.Count > 0 )
						{
							CheckBox	check = (CheckBox)m_tab.Rows[i - 1 - nFirst].Cells[index].Controls[0];
							if ( ( check.Checked == true && ( sVal == "N" || sVal == "" ) ) ||
								( check.Checked == false && sVal == "J" ) )
							{
								if ( check.Checked == true )
									m_sItems[i * m_nCols + j] = "J";
								else
									m_sItems[i * m_nCols + j] = "N";
								bDirty = true;
							}
						}
					}
				}
			}

			if ( bDirty == true )
			{
				string sVal2 = "        ";

				for ( i = 0; i < m_nRows + 1; i ++ )
				{
					for ( j = 0; j < m_nCols; j ++ )
					{
						sVal2 += m_sItems[i * m_nCols + j];
						sVal2 += "\x0";
					}
				}
				return sVal2;
			}

			return null;
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent hooks Page_Load before the base class raises Init.
		/// </summary>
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		protected static string SEP2 = "\t";
	}
}
