/*
 * Builds a one-row table holding a date text box and, except on small devices, a calendar image
 * that opens a client-side picker. CreateControl must run before Date is used, because the
 * property reads row 0, cell 0, control 0, which AddEdit creates. The onblur check and the image's
 * onclick both find the text box by the "DP" plus control-id string, so that ID must match both
 * scripts.
 */
namespace QUARARIX
{
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class DatePick : Table		
	{
		Table m_tab;
		int m_nCtrlID;
		string m_sEditID;		

		public DatePick()
			: base()
		{
		}

		public void CreateControl(int nCtrlID, int nWidth)
		{
			m_tab = this;
			m_nCtrlID = nCtrlID;
			// The table is 20 wider than the text box; for example, nWidth 150 gives a width
			// attribute of "170".
			m_tab.Attributes["width"] = (nWidth + 20).ToString();
			m_tab.CellPadding = 0;
			m_tab.CellSpacing = 2;
			m_tab.BorderWidth = 0;
			m_sEditID = "DP" + m_nCtrlID.ToString();

			AddEdit(nWidth);
			if(!Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
				AddImage();
		}

		private void AddEdit(int nWidth)
		{
			TableRow row = new TableRow();
			m_tab.Rows.Add(row);
			TableCell cell = new TableCell();
			row.Cells.Add(cell);
			TextBox edit = new TextBox();
			edit.CssClass = "edit";
			// The ID built here must equal edit.ID below, because the client script locates the
			// box by this string.
			edit.Attributes.Add("onblur", "javascript:DateCheck('"+ m_sEditID + "','YYMMDD')");
			edit.ID = m_sEditID;
			if(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
				edit.Attributes.Add("size", "10");
			else
				edit.Width = nWidth;
			cell.Controls.Add(edit);
		}

		private void AddImage()
		{
			TableCell cell = new TableCell();
			// Appends to row 0, so AddEdit must have created that row first.
			m_tab.Rows[0].Cells.Add(cell);
			Image img = new Image();
			img.ImageUrl = "image/datepick.gif";
			img.CssClass = "DateImage";
			img.Attributes.Add("onclick", "javascript:show_office_calendar('Form1." + m_sEditID + "', null, null, 'YYMMDD')");
			cell.Controls.Add(img);
		}

		public string Date
		{
			get
			{
				// m_tab is null until CreateControl runs, so this access throws before then.
				TextBox tb = (TextBox)m_tab.Rows[0].Cells[0].Controls[0];
				return(tb.Text);
			}
			set
			{
				TextBox tb = (TextBox)m_tab.Rows[0].Cells[0].Controls[0];
				tb.Text = value;
			}
		}

	}
}
