/// <summary>
/// Keeps per-session state for the web application in the static m_cCommon array. Session_Start
/// claims the first free slot or grows the array by one, and GetSessionIndex finds a request's slot
/// by comparing session IDs. Session_End runs cleanup through the slot, then frees it for reuse.
/// Slot changes happen under m_lock, while lookups scan without it. Application_Error writes the
/// innermost exception to the current session's log.
/// </summary>
public class SessionStartup
{
	public string m_SessionID;
	public string m_sCmd;
}

namespace QUARARIX
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using Fenmero.Structs;
	using Fenmero.Connect;

	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Slots may be null. Growing the array copies entries to the same positions, so a
		/// session's index stays valid.
		/// </summary>
		public static Common [] m_cCommon;
		public static SessionStartup [] m_sStartUpParams;
		/// <summary>
		/// Kept equal to m_cCommon.Length after each growth.
		/// </summary>
		private static int m_nCnt;
		private static readonly object m_lock = new object();

		private System.ComponentModel.IContainer components = null;
	
		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Start(Object sender, EventArgs e)
		{

		}
	
		
		protected void Session_Start(Object sender, EventArgs e)
		{
			int i;
			bool bHaveSession = false;

			// The lock covers only the following if/else; Init and logging run after it is
			// released.
			lock (m_lock)
			if (m_cCommon == null)
			{
				m_cCommon = new Common [1];
				m_cCommon [0] = new Common();
				m_nCnt = 1;
				i = 0;
			}
			else
			{
				for (i = 0 ; i < m_cCommon.Length; i++)
				{
					if (m_cCommon[i] == null)
					{
						m_cCommon[i] = new Common(); 
						break;
					}
					
				}

				// When no slot is free, i equals the old length after the copy loop, which is the
				// new last index. With three taken slots, the array grows to four and the session
				// gets slot 3.
				if (i == m_cCommon.Length)
				{
					m_nCnt++;
					Common [] aCommonBak = new Common[m_nCnt];
					for (i = 0; i < m_cCommon.Length; i++)
						aCommonBak[i] = m_cCommon[i];
					 
					aCommonBak[i] = new Common();
					m_cCommon = aCommonBak;
				}

			}

			// Stores the session ID that GetSessionIndex later matches against.
			m_cCommon[i].Init (Session.SessionID, bHaveSession);
			if (bHaveSession)
				m_cCommon[i].m_log.LogString("**Reconnect**");

			// Skriver till log

			m_cCommon [i].m_log.LogString ("Session_Start ID: " + Session.SessionID + " m_nCnt=" + m_nCnt);
		}



		// Returnerar -1 om sessionen ej finns

		public static int GetSessionIndex()
		{
			// Returns -1 outside a request or when no slot matches.
			if (HttpContext.Current == null)
				return -1;

			string szSessionID = HttpContext.Current.Session.SessionID;

			for (int i = 0; i < m_cCommon.Length; i++)
			{
				if (m_cCommon[i] != null && szSessionID == m_cCommon[i].GetSessionID())
				{
					return i;
				}
			}

			return -1;
		}


		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{
		}
		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			Exception	objErr = Server.GetLastError().GetBaseException();
			int nSession = GetSessionIndex();
			try
			{
				// With no session the index is -1, and catching the exception drops the log entry.
				Log log	= m_cCommon [nSession].m_log;
			log.ErrorString(objErr.Message);
			log.ErrorString(objErr.Source);
			log.ErrorString(objErr.StackTrace);
			}
			catch (System.IndexOutOfRangeException)
			{
			}
		}
	
		protected void Session_End(Object sender, EventArgs e)
		{
			int nCnt;

			// Sök upp sessionen

			for (nCnt = 0; nCnt < m_cCommon.Length; nCnt++)
			{
				if (m_cCommon[nCnt] != null && Session.SessionID == m_cCommon[nCnt].GetSessionID())
				{
					break;
				}
			}

			// Cleanup reaches the slot's objects through this index, so the slot is cleared only
			// afterwards.
			m_cCommon[nCnt].m_log.LogString("Disconnect Session ID: " + Session.SessionID);
			m_cCommon[nCnt].m_gen.EraseTempFiles();
			m_cCommon[nCnt].m_session.DisConnect(nCnt);
			lock (m_lock)
				m_cCommon[nCnt] = null;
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
