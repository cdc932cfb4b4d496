using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace QUARARIX
{
	/// <summary>
	/// Summary description for msg.
	/// </summary>
	public class msg : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			
			string path = System.Web.HttpUtility.UrlDecode( Page.Request.Params[ "doc" ] );
			string docpath = path;
			if( path.IndexOf( "/" ) > 0 )
			{
				docpath = path.Substring ( 0, path.IndexOf( "/" ) );
				path = path.Substring ( path.IndexOf( "/" ) + 1, path.Length - ( path.IndexOf( "/" ) + 1 ) );

			}
			string root = Request.PhysicalApplicationPath;
			string file = System.IO.Path.GetFullPath( root + ( docpath + "/" + path ).Replace( '\\', '/' ) );
			if( !file.StartsWith( root ) )
				throw new HttpException( 404, "Not found" );
			Response.Clear();
			Response.ClearContent();
			
			Response.ContentType = "APPLICATION/OCTET-STREAM";
			System.Web.HttpContext.Current.Response.AddHeader("content-disposition","attachment;filename="+path);  // Add custom HTTP header
			Response.WriteFile(file);
			Response.Flush();
			Response.Close();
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
