using System;
using System.Text;
using System.IO;

namespace obrenex
{
	/// <summary>
	/// Class UniLog is a tool used for logging the communication with Fenbezo.
	///
	/// Used to log to a file, to console or both
	///
	///
	/// variables set at init: 
	///			String		m_sTypes 	- to filter entries
	///			String 		m_sLogDir		- Where
	///			String 		m_sLogName	- To be written to and
	///			int 		m_iLog			- to where
	/// </summary>
   	public class UniLog {

		public static object lockLog = new object();

		protected  String	m_sLogDir       = null;
		protected  String	m_sLogName      = null;
		protected  String	m_sTypes        = null;
		protected  int     m_iLog = 0;
		protected  bool m_bOpen   = false;
		protected  bool   m_bLog   = false;
		protected  System.IO.TextWriter m_pwFile;
      
		public UniLog() {
         m_sLogDir = "C:\\tmp\\";
         m_sLogName = "ny_udn_fenvodex.log";
         m_iLog =1;
         m_sTypes ="";
	       if (m_iLog > 0)
		       {
	           m_bLog = true;
	           Open();
		       }
   } //end constructor UniLog()

		public UniLog(String sDir, String sFilename, int iLog,String	sTypes) {
		    m_sLogDir = sDir;
		    m_sLogName = sFilename;
		    m_sTypes=sTypes;
		    m_iLog = iLog;
	        if (m_iLog > 0)
		        {
	            m_bLog = true;
	            Open();
		        }
		} //end constructor UniLog(String, String, int, String)

		public static void main(String[] args) {
			UniLog log = new UniLog();
			
			log.Open();
			
			log.SetTypes("DA");
			
			log.Log("test "+1+"test 2");
			log.Log("A","ett A" );
			log.Log("B","ett B" );
			log.Log("D","ett D" );
			log.Log("C","ett C" );
			log.Close();
		} //end main 

		public void Open() {
		if (m_iLog == 0)
			return;
		if (m_bOpen)
			{}
		}

		public void Close() {
      if (m_bOpen) {
         m_bOpen = false;
			   m_pwFile.Close();
   	  }
		
		} //end Close

		public void On() {
		 if (m_iLog > 0) {
	      m_bLog = true;
	      if (!m_bOpen)
		       Open();
		    }
		} //end On

		public void Off() {
	      m_bLog = false;
		} //end Off

		public void Log(String sType, String sText) {
	      if ( !m_bLog || m_iLog == 0)
		      return;
	      if ((m_sTypes.Length > 0)
			   && (m_sTypes.IndexOf(sType) < 0)  )
					  return;
	      Log(sText);
		} //end Log(String, String)
		
		public void Log(String sText)
		{
				if (!m_bLog || m_iLog == 0)
						return;
				DateTime datum = System.DateTime.Now;
				DateTime datum2 = System.DateTime.Now;

				StreamWriter w = null;
				lock (lockLog)
				{
						w = new StreamWriter(m_sLogDir + m_sLogName, true, System.Text.Encoding.GetEncoding("ISO-8859-1"));

						w.WriteLine("{0} {1} : {2}", System.DateTime.Now.ToShortDateString(),
														System.DateTime.Now.ToLongTimeString(), sText);
						// Update the underlying file.
						w.Flush();
						w.Close();
				}

				if ((m_iLog & 2)!=0)
				{
					System.Console.Error.WriteLine(datum.ToString()+" "+datum2.ToString()+" >"+sText+"<");
				}
		
		} //end Log(String)
      

		public void DEBUG(String sText) {
			Log("D", sText);
		}

		public void AddType(String sType) {
	      m_sTypes = m_sTypes + sType;
		} //end AddType(String)

		public void DelType(String sType) {
			int p = m_sTypes.IndexOf(sType);
			if (p >= 0) {
				int len = m_sTypes.Length;
				m_sTypes = m_sTypes.Substring(0, p) + 
					m_sTypes.Substring(p+1,len-p-1);
			}
		}

		public void ClearTypes() {
				m_sTypes = "";
		} //end ClearTypes

		public void SetTypes(String sTypes) {
				m_sTypes = sTypes;
		} //end SetTypes(String)
 
}
}
