/*
 * Renders a table of link buttons, one row per item, and every click goes to the hosting
 * MainForm's SelectList_click. CreateControl must run first to set the parent and id, and SetItems
 * clears and rebuilds the rows. The selection index is only stored here, starting at -1 until
 * SetCurSel.
 */
namespace QUARARIX
{
	using System;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class SelectList : Table
	{
		Table m_tab;
		int m_nCtrlID;
		PlaceHolder m_parent;
		int m_nSel;

		public SelectList()
			: base()
		{
		}

		public void CreateControl(PlaceHolder parent, int nCtrlID)
		{
			m_tab = this;
			m_nCtrlID = nCtrlID;
			m_tab.CellPadding = 1;
			m_tab.CellSpacing = 1;
			m_tab.BorderWidth = 0;
			m_tab.CssClass = "SelectList";
			m_parent = parent;
			m_nSel = -1;
		}

		public void SetItems(string[] sItems)
		{
			m_tab.Rows.Clear();
			TableRow row;
			TableCell cell;
			LinkButton link;

			for(int i=0;i<sItems.Length;i++)
			{
				row = new TableRow();
				cell = new TableCell();
				m_tab.Rows.Add(row);
				row.Cells.Add(cell);
				link = new LinkButton();
				cell.Controls.Add(link);
				link.Text = sItems[i];
				// Control 5, item 2 gets the ID "5_2", which tells the links apart.
				link.ID = m_nCtrlID.ToString() + "_" + i.ToString();
                // The cast throws if the placeholder's page is not a MainForm.
                MainForm mf = (MainForm)m_parent.Page;
				link.Click += new EventHandler(mf.SelectList_click);
			}
		}

		public void SetCurSel(int nSel)
		{
			m_nSel = nSel;
		}

		public int GetCurSel()
		{
			return(m_nSel);
		}
	}
}
