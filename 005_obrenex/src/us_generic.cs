/*
 * Abstract page base for pages that talk to the back end, with UniSend and UniDataset objects for
 * each page and a static receive that reads one framed reply. A reply starts with an 8-character
 * header: one function character, then a 7-digit length of the whole message including the header.
 * receive reads until that length is reached, decrypts the body when the function character is
 * 0x02, logs it and returns it.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI;

using System.Xml.XPath;
using System.Threading;
namespace obrenex

{
	public abstract class us_generic : System.Web.UI.Page
	{
		public UniSend uSend = new UniSend();
		public UniDataset uDataset = new UniDataset();
		public static string m_fileSep=".";

		/// <summary>
		/// Static log that receive writes to; it must be assigned before receive runs.
		/// </summary>
		public static UniLog uLog;

       //
       // Common stuff
       //

		protected us_generic()
		{
		}

		public abstract bool receivePacket(NetworkStream InStream, FenbezoReply Reply, bool bLogin);
		public abstract bool send(NetworkStream OutStream, String outgoing, char firstByte);

		public abstract void  setUserInfo(HttpRequest req, HttpResponse session);
		public abstract void 	getInitParameters();

	public abstract String formatVariable(String variable, String formatcodes);


       //
       // receive from Fenbezo
       //

	public static String receive(NetworkStream InStream, bool bLogin )
	{
		String sBuf, sBufWork;
		UniCrypt cKeyword = new UniCrypt();
		char cFunction;
		int iLen;

		bool breadfull= false;
		int totalread=0;
		try
		{
		    BufferedStream reader= new BufferedStream (InStream);
		    
		    int iRead;
		    byte[] bufferArr;
			try {
			    bufferArr = new byte[8193];
			    iRead = reader.Read(bufferArr,0, 8193);
			    System.Text.Encoding swedStr= System.Text.Encoding.GetEncoding(1252);
			    // A first read of zero bytes returns "ERROR"; I/O failures return "FALSE".
			    if (iRead==0) return("ERROR");
		    	
			    // GetString decodes all 8193 bytes, so a short read leaves trailing NUL
			    // characters; the NUL check chooses between keeping everything after the header
			    // and trimming to the bytes actually read.
			    sBuf = swedStr.GetString(bufferArr);
		    	int iPos=sBuf.IndexOf("\x00",0);
			    cFunction = sBuf[0];  
			    // Example: header "\x02" + "0000120" gives iLen 120; a non-numeric length throws,
			    // and the outer catch returns "FALSE".
			    iLen = System.Int32.Parse(sBuf.Substring(1,7));
			    if (iPos<0)
			    	sBuf = sBuf.Substring(8);  //get rid of header
			    else sBuf= sBuf.Substring(8,iRead-8);
			    sBufWork=sBuf;
			    totalread=iRead-8;
			    // Example: iLen 20000 and a first read of 8193 leave totalread at 8185, and
			    // further reads continue until it reaches 19992, the body length.
			    if (iRead == iLen) breadfull = true;
			    else {
				    while (!breadfull) {
				    
				    	bufferArr = new byte[8193]; 
			    	  
				    	iRead = reader.Read(bufferArr,0, 8193);
				    	if (iRead <=0) return("ERROR"); 
				   		sBuf=swedStr.GetString(bufferArr);
						sBuf=sBuf.Substring(0,iRead); //get rid of the extra spaces 
					    sBufWork+=sBuf;
				    	totalread+=iRead;
				    	if (totalread==(iLen-8)) breadfull=true;
				    }
			    }
			    
			} 
			catch (IOException e) 
			{
			    uLog.Log("X", "receive: IOException "+e.Message);
			    return "FALSE";
			}
			    
			sBuf = sBufWork;
		    // A new UniCrypt per call, reseeded by decrypt(key, buf), means every reply is
		    // decrypted from the same starting state.
		    if (cFunction == '\x02') sBuf = cKeyword.decrypt("<CRYPT_KEY>",sBuf);
		    // HttpContext.Current must exist here, so receive works only during a request.
		    uLog.Log("D","******Reply  "+HttpContext.Current.Request.Params.Get("SCRIPT_NAME").ToString()+" **************************************************"); 
            // Control character 0x01 is shown as a line break in the second log copy.
            string sBuf2html = sBuf.Replace("\x0001", "\r\n");
		    uLog.Log("D",sBuf);
		    udn_fenvodex.uLog.Log("D", sBuf2html);
		    return sBuf;
		} catch (Exception e) {
			uLog.Log("X", "receivePacket error");
			uLog.Log("X", "receive: Exception "+e.Message);
			return "FALSE";
		}
	}

	/// <summary>
	/// Same as udn_fenvodex.readEverything.
	/// </summary>
	public static String readEverything(FileStream inStream,
		int estimatedLength)
	{
		if (estimatedLength <= 0)
			estimatedLength = 100*1024;

		StringBuilder sb = new StringBuilder(estimatedLength);
		
		int stepLength = Math.Min(estimatedLength, 4096);
		byte[] bufferArr = new byte[stepLength];
		int rd;
		
		while ((rd = inStream.Read(bufferArr, 0, stepLength)) > 0) {
			if (rd == 0)
				try {
					Thread.Sleep(100);		// ms
				}
				catch (Exception e) {
					// Interrupted while sleeping
					Thread.CurrentThread.Interrupt();
				}
			else {
				System.Text.Encoding swedStr= System.Text.Encoding.GetEncoding(1252);
				sb.Append(swedStr.GetString(bufferArr, 0, rd)); 
			} 
		}
		
		return sb.ToString();
	}	
	
	
	public static String readEverything2(Stream inStream,
		int estimatedLength)
	{
		if (estimatedLength <= 0)
			estimatedLength = 100*1024;

		StringBuilder sb = new StringBuilder(estimatedLength);
		
		int stepLength = Math.Min(estimatedLength, 4096);
		byte[] bufferArr = new byte[stepLength];
		int rd;
		while ((rd = inStream.Read(bufferArr, 0, stepLength)) > 0) {
			
			if (rd == 0)
				try {
					Thread.Sleep(100);		// ms
				}
				catch (Exception e) {
					// Interrupted while sleeping
					Thread.CurrentThread.Interrupt();
				}
			else {
				System.Text.Encoding swedStr= System.Text.Encoding.GetEncoding(1252);
				sb.Append(swedStr.GetString(bufferArr, 0, rd));
			}
		}
		
		return sb.ToString();
	}	
	
	} //end class us_generic
	
}
