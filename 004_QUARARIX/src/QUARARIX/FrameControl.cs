/*
 * Builds a full-width table with no padding, spacing or border, whose rows are strips one unit
 * high, each styled as a shadow or a highlight. CreateControl must run before AddFrame, because it
 * sets m_tab. On phone devices it adds one strip; on other devices it adds a second strip with the
 * opposite style.
 */
namespace QUARARIX
{
    public class FrameControl : System.Web.UI.WebControls.Table
    {
        System.Web.UI.WebControls.Table m_tab;
        int m_nCtrlID;

        public FrameControl()
        {
        }

        public void CreateControl(int nCtrlID, bool bUpOrDown)
        {
            m_tab = this;
            m_nCtrlID = nCtrlID;

            m_tab.Attributes["width"] = "100%";
            m_tab.CellPadding = 0;
            m_tab.CellSpacing = 0;
            m_tab.BorderWidth = 0;

            if (Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
            {
                AddFrame(0, 1, bUpOrDown);
            }
            else
            {
                AddFrame(0, 1, bUpOrDown);
                AddFrame(0, 1, !bUpOrDown);
            }
        }

        void AddFrame(int nWidth, int nHeight, bool bUpOrDown)
        {
            System.Web.UI.WebControls.TableRow r;
            System.Web.UI.WebControls.TableCell c;

            r = new System.Web.UI.WebControls.TableRow();
            m_tab.Rows.Add(r);
            c = new System.Web.UI.WebControls.TableCell();
            r.Cells.Add(c);

            // A true flag gives the shadow class and false gives the highlight class, so the
            // second strip in CreateControl gets the other class.
            if (bUpOrDown)
                c.CssClass = "buttonshad";
            else
                c.CssClass = "buttonhili";

            // Zero means the size is left unset. CreateControl always passes width 0 and height 1,
            // so only the height is ever set.
            if (nHeight != 0)
                c.Height = nHeight;
            if (nWidth != 0)
                c.Width = nWidth;

            c.ColumnSpan = 8;
        }
    }
}
