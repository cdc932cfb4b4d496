/*
 * Serves as the entry page. With a reconnect parameter, it restarts the session and redirects to
 * the phone, small-device or desktop start. Otherwise it transfers to pda.htm for matching user
 * agents and to pc.htm for all others.
 */
namespace QUARARIX
{
	using System;
    using System.Web.UI.WebControls;
	
	public class _default : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			string page = "pc.htm";

            string ua = (System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "?").ToLower();
			string[] strDevices = new string[3];


            string reconnect = Request.Params["reconnect"];

            // Both branches leave page as "pc.htm"; the only effect here is marking the session on
            // its first visit.
            if (Session["LoggedOn"] == null)
            {
                Session["LoggedOn"] = "started";
            }
            else
            {
                page = "pc.htm";
            }

			strDevices[0] = "windows ce";
			strDevices[1] = "palm";
			strDevices[2] = "avantgo";

			// This is the same device list as FenmeroSession.GetDeviceType.
			for(int i = 0; i < strDevices.Length; i++)
				if(ua.IndexOf(strDevices[i]) != -1)
					page = "pda.htm";

			if(reconnect != null)
			{
				// ReStart resets the boot flag, so the next StartUp boots again.
				Global.m_cCommon[Global.GetSessionIndex()].m_session.ReStart();
				string starter;
                
				if(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bPhoneDevice)
					starter = string.Format("quararix.aspx?dlg=htlogin.d");
				else if(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
					starter = string.Format("quararix.aspx?dlg=asppda.d");
				else
					starter = string.Format("default.aspx");

				Response.ClearContent();
				Response.ClearHeaders();
				// The desktop case redirects to default.aspx without reconnect, which then
				// transfers to the static page.
				Response.Redirect(starter);
			}
			else
			{
				Response.ClearContent();
				Response.ClearHeaders();
				Server.Transfer(page);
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
