/*
 * Sends phone-style clients into the quararix.aspx dialog page and desktop browsers to the static
 * phonelook.htm page. It classifies the browser by user agent, then builds a redirect URL from the
 * dlg and debug request parameters. A reconnect parameter restarts the current session first.
 */
using System;
using System.Web.UI;

namespace QUARARIX
{
	public class Defphone : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			string sa = (System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "?").ToLower();
			string[] sarr = {"firefox", "windows", "macintosh"};
			bool bLook = false;
			// A desktop match needs a desktop token and none of the mobile tokens, so "windows ce"
			// contains "windows" yet is not counted as desktop.
			for (int i = 0; i < sarr.Length; ++i)
				if (sa.IndexOf(sarr[i]) != -1 && sa.IndexOf("ppc") == -1 && sa.IndexOf("windows ce") == -1 && sa.IndexOf("iphone") == -1)
				{
					bLook = true;
					break;
				}

			// Reconnect is checked before the desktop test, so any value, even empty, restarts the
			// session for every browser.
			string sReconnect = Request.Params["reconnect"];
			if (sReconnect != null)
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_session.ReStart();
				string url = String.Format("quararix.aspx?dlg=htlogin.d");
				Response.Redirect(url);
				return;
			}
			if (bLook)
			{
				Server.Transfer("phonelook.htm");
				return;
			}
			string dlg = this.Page.Request.Params["dlg"];
			string debug = this.Page.Request.Params["debug"];
			string link = null;				
			if (dlg != null)
				link = "quararix.aspx?dlg=" + dlg;
			// Only "1" or "yes" enable debug; dlg=x&debug=yes yields quararix.aspx?dlg=x&debug=1.
			if (debug != null && (debug == "1" || debug == "yes"))
			{
				if (link != null)
					link += "&debug=1";
				else
					link = "quararix.aspx?debug=1";
			}
			// With neither dlg nor debug, the client lands on the login dialog.
			if (link == null)
				link = "quararix.aspx?dlg=htlogin.d";

			System.Web.HttpContext.Current.Response.Redirect(link);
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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
