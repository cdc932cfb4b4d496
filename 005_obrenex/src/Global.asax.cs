/*
 * ASP.NET application class: Application_Start creates the one shared session register, each
 * request's content is decoded as Windows-1252, and Session_End logs out the page object recorded
 * for the ending session and then drops its entry.
 */
using System;
using System.ComponentModel;


namespace obrenex
{
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Static, so every request and session uses the same register; it stays null until
		/// Application_Start has run.
		/// </summary>
		public static SessionRegister sessionReg;
		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Start(Object sender, EventArgs e)
		{
			sessionReg = new SessionRegister();
		}
		
		protected void Session_Start(Object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		    System.Text.Encoding myEncoding = System.Text.Encoding.GetEncoding(1252);
		    Request.ContentEncoding = myEncoding;
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{
		    // Null when no page object was registered for this session, so the logout is skipped
		    // but the entry is still removed.
		    udn_fenvodex us = sessionReg.getSession_udn_fenvodex(Session.SessionID);
			if (us != null) us.AutomaticLogout();
			sessionReg.removeSession(Session.SessionID);
		}

		protected void Application_End(Object sender, EventArgs e)
		{

		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
		
	}
}
