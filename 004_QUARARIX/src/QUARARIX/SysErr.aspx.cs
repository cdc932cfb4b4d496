/*
 * Shows the session's stored error text. It also sets a re-login link to the phone or the default
 * entry page, chosen by the session's phone flag.
 */
namespace QUARARIX
{
	using System;
    using System.Web.UI.WebControls;
	
	public class SysErr : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.LinkButton LinkButton1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.HyperLink ReLogin1;

		private void Page_Load(object sender, System.EventArgs e)
		{

			int sessionIndex = Global.GetSessionIndex();
			string s;
	
			if(Global.m_cCommon[sessionIndex].m_session.GetErrorString().Length != 0)
			{

				s = Global.m_cCommon[sessionIndex].m_session.GetErrorString();
				
				// A leading digit is treated as an error code inside a fixed message; "42" gives
				// "Systemfel 42 har uppstått på servern <BR>". Any other text is shown as it is.
				if(s[0] >= '0' && s[0] <= '9')
					Label2.Text = "Systemfel " + s + " har uppstått på servern <BR>";
				else
					Label2.Text = s;

			}
			else
				Label2.Text = "Okänt serverfel";
			
			// The reconnect parameter makes the entry page restart the session.
			ReLogin1.NavigateUrl = "Default.aspx?reconnect=1";
			
			if(Global.m_cCommon[sessionIndex].m_session.m_bPhoneDevice)
			{
				ReLogin1.NavigateUrl = "DefPhone.aspx?reconnect=1";
			}
		}

		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);

		}
	}
}
