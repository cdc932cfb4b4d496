using System;

using System.Web.UI;

namespace QUARARIX
{
	/// <summary>
	/// Summary description for Defpda.
	/// </summary>
	public class Defpda : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			
			string sa = (System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "?").ToLower();
			string[] sarr = {"windows ce", "palm", "avantgo", "sonyericsson", "sharp", "nokia" };
			bool bLook = false;
			for (int i = 0; i < sarr.Length; i++)
				if (sa.IndexOf(sarr[i]) != -1)
				{
					bLook = true;
					break;
				}

			string lng = this.Page.Request.Params["lng"];
			if (!bLook)
			{
				if (lng != null && lng.Length > 0)
					Server.Transfer("pdalooken.htm");
				else
					Server.Transfer("pdalook.htm");
				return;
			}

			string dlg = this.Page.Request.Params["dlg"];
			string debug = this.Page.Request.Params["debug"];
			string link = null;				
			if (lng == null)
				lng = "";
			else
				lng = "&lng=" + lng;
			if (dlg != null)
				link = "quararix.aspx?dlg=" + dlg + lng;
			if (debug != null && (debug == "1" || debug == "yes"))
			{
				if (link != null)
					link += "&debug=1";
				else
					link = "quararix.aspx?debug=1";
			}
			if (link == null)
				link = "pda.htm";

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
