/*
 * Page with two link buttons that both send APPLET_RECORD to the current session's dialog, the
 * first with argument 1 and the second with 0. OnInit wires the click handlers before calling
 * base.OnInit.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace QUARARIX
{
    public class SystemTools : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.LinkButton LinkButton2;
        protected System.Web.UI.WebControls.LinkButton LinkButton1;

        private void Page_Load(object sender, EventArgs e)
        {
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.LinkButton1.Click += new EventHandler(this.LinkButton1_Click);
            this.LinkButton2.Click += new EventHandler(this.LinkButton2_Click);
        }

        private void LinkButton1_Click(object sender, EventArgs e)
        {
            Exec exec = new Exec();
            uint dwDlgID = 0;

            // dwDlgID starts at 0 and is filled in by GetControls through ref before the event is
            // sent.
            Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dwDlgID);

            exec.ExecuteEvent(dwDlgID, null, (int)Messages.APPLET_RECORD, 1, 0, 0);
        }

        private void LinkButton2_Click(object sender, EventArgs e)
        {
            Exec exec = new Exec();

            uint dwDlgID = 0;

            Global.m_cCommon[Global.GetSessionIndex()].m_session.GetControls(ref dwDlgID);

            exec.ExecuteEvent(dwDlgID, null, (int)Messages.APPLET_RECORD, 0, 0, 0);
        }
    }
}
