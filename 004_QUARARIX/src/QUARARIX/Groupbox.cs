/*
 * Builds a table styled as a group box. CreateControl sets up the table and stores the m_tab
 * reference that AddFrame relies on, so it must run first. AddFrame appends one row holding a
 * single cell that spans 8 columns, shaded or highlighted according to bUpOrDown.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QUARARIX
{
	/// <summary>
	/// Summary description for GroupBox.
	/// </summary>
	public class GroupBox : Table
	{
		private Table m_tab;
		private int		m_nCtrlID;

		public GroupBox()
		{
		}
		public void CreateControl(  int nCtrlID  )
		{
			m_tab = this;
			m_nCtrlID = nCtrlID;
			m_tab.Attributes["width"] = "100%";
			m_tab.CellPadding = 0;
			m_tab.CellSpacing = 0;
			m_tab.CssClass = "GroupBox";
		}
		private void AddFrame( int nWidth, int nHeight, bool bUpOrDown )
		{
			System.Web.UI.WebControls.TableRow tr = new System.Web.UI.WebControls.TableRow();
			m_tab.Rows.Add( tr );
			System.Web.UI.WebControls.TableCell  tc= new System.Web.UI.WebControls.TableCell();

			if( tr != null )
			{
				tr.Cells.Add( tc );
				if( bUpOrDown )
					tc.CssClass = "buttonshad";
				else
					tc.CssClass = "buttonhili";
				// A zero height or width leaves that dimension unset.
				if( nHeight != 0 )
					tc.Height = nHeight;
				if( nWidth != 0 )
					tc.Width = nWidth;
				tc.ColumnSpan = 8;
			}
		}
	}
}
