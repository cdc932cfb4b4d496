/*
 * Appends timestamped lines to a text log, with errors going to a separate file in the same
 * directory. Both writers use the directory set by InitLogging, falling back to a fixed one when
 * it is empty. They create the directory if needed and silently drop the line when the file cannot
 * be opened or written. LogDevice records the current request's user agent, JavaScript support and
 * cookie support through LogString.
 */
using System.IO;
using System.Web;

namespace QUARARIX
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log
	{
		const string	LOG_DIR = @"c:\tmp";
		const string	FILE_NAME = @"quararix.txt";
		const string	FILE_NAME_ERR = @"kraspr.txt";
		string			m_sLogDir;

		public Log()
		{
		}
		/// <summary>
		/// Must be called before LogString or ErrorString, which read this value's length and would
		/// throw on null. The directory is joined to the file name with no separator, so it should
		/// end with one.
		/// </summary>
		public void InitLogging( string sLogDir )
		{
			m_sLogDir = sLogDir;
		}
		public void LogString( string str )
		{
			string path;
			StreamWriter sw = null;
			bool bErr = false;
			string sLogDir;

			if (m_sLogDir.Length > 0)
				sLogDir = m_sLogDir;
			else
				sLogDir = Generic.AddSlash(LOG_DIR);
			path = sLogDir + FILE_NAME;

			try {
				if( File.Exists( path ) ) {
					sw = File.AppendText( path );
				} else {
					DirectoryInfo dir = new DirectoryInfo( sLogDir );
					if (!dir.Exists)
						dir.Create();
					if (dir.Exists)
						sw = File.CreateText( path );
					else
						bErr = true;
				}
				if (!bErr) {
					sw.Write( System.DateTime.Now );
					sw.Write( " " );
					sw.WriteLine( str );
					sw.Close();
				}
			} catch( System.IO.IOException ) {
				bErr = true;
				if (sw != null)
					try { sw.Close(); } catch( System.IO.IOException ) { }
			} catch( System.UnauthorizedAccessException ) {
				bErr = true;
			}

		}
		public void ErrorString( string str )
		{
			string path;
			StreamWriter sw = null;
			bool bErr = false;
			string sLogDir;


			if (m_sLogDir.Length > 0)
				sLogDir = m_sLogDir;
			else
				sLogDir = Generic.AddSlash(LOG_DIR);
			path = sLogDir + FILE_NAME_ERR;

			try {
				if( File.Exists( path ) ) {
					sw = File.AppendText( path );
				} else {
					DirectoryInfo dir = new DirectoryInfo( sLogDir );
					if (!dir.Exists)
						dir.Create();
					if (dir.Exists)
						sw = File.CreateText( path );
					else
						bErr = true;
				}
				if (!bErr) {
					sw.Write( System.DateTime.Now );
					sw.Write( " " );
					sw.WriteLine( str );
					sw.Close();
				}
			} catch( System.IO.IOException ) {
				bErr = true;
				if (sw != null)
					try { sw.Close(); } catch( System.IO.IOException ) { }
			} catch( System.UnauthorizedAccessException ) {
				bErr = true;
			}
		}
		public void LogDevice()
		{
			string sAgent = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
			if (sAgent != null)
				LogString( string.Format( "HTTP_USER_AGENT:{0}", sAgent ) );

			// A major ECMAScript version of 1 or more counts as JavaScript support.
			if( HttpContext.Current.Request.Browser.EcmaScriptVersion.Major >= 1 )
				LogString( string.Format( "Device info: JavaScript supportas" ) );
			else
				LogString( string.Format( "Device info: * JavaScript supportas ej *" ) );
			if( HttpContext.Current.Request.Browser.Cookies)
				LogString( string.Format( "Device info: cookie supportas" ) );
			else
				LogString( string.Format( "Device info: * cookie supportas ej *" ) );
		}
	}
}
