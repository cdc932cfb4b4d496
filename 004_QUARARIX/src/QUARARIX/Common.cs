/*
 * Holds the per-session helpers and startup settings. Init must run before the public helper
 * fields are used: it creates the session, Generic and Log objects and has Generic fill the
 * address, port, boot dialog, arguments and phone flag by reference. It then hands those values to
 * the session, points logging at Generic's log directory and writes the session, client and device
 * details.
 */
using System.Web;
namespace QUARARIX
{
	/// <summary>
	/// Summary description for Common.
	/// </summary>
	public class Common
	{
		public Log m_log;
		public Generic m_gen;
		public FenmeroSession m_session;
		private string m_sInetAddr;
		private int m_nPort;
		private string m_sBootDlg;
		private string m_sArgs;
		private string m_sSessionID;
		private bool m_bPhoneDevice;
		public Common()
		{
		}
		public string GetSessionID()
		{
			return m_sSessionID;
		}
		public void Init( string sSessionID, bool bReConnected )
		{
			m_session = new FenmeroSession();
			m_gen = new Generic();
			m_log = new Log();

			m_sSessionID = sSessionID;
			m_gen.GetStartParams( ref m_sInetAddr, ref m_nPort, ref m_sBootDlg, ref m_sArgs, ref m_bPhoneDevice );
			m_session.SetStartupParams( m_sInetAddr, m_nPort, m_sBootDlg, m_sArgs, m_bPhoneDevice );

			// overrule log setting from config
			m_log.InitLogging( m_gen.GetLogDir() );
			m_log.LogString(string.Format("Session ID: {0} User IP:{3} FENMERO address:{1}:{2}", HttpContext.Current.Session.SessionID, m_sInetAddr, m_nPort, HttpContext.Current.Request.UserHostAddress));
			m_log.LogString( string.Format( "Start: {0} {1}", m_sBootDlg, m_sArgs ) );
			m_log.LogDevice();
			m_log.LogString( string.Format( "Device info: PhoneWidth={0}", m_session.m_nPhoneWidth ) ); 

		}
		/// <summary>
		/// Changes only this object's copy; the value already handed to the session in Init is not
		/// updated.
		/// </summary>
		public void SetInetAddr( string sAddr )
		{
			m_sInetAddr = sAddr;
		}
		public string GetInetAddr()
		{
			return( m_sInetAddr );
		}
		public int GetPort()
		{
			return( m_nPort );
		}
		public void SetPort( int nPort )
		{
			m_nPort = nPort;
		}
	}
}
