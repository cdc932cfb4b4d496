/*
 * Abstract page base declaring what each concrete page class must supply: init parameters, user
 * info, building packets, sending and receiving over a NetworkStream, and logout at session end,
 * which Global.Session_End calls. It also holds the static log used by UniTag and us_generic, and
 * helpers that read a whole stream as Windows-1252 text.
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
	public abstract class udn_fenvodex : System.Web.UI.Page
	{
		public static string m_fileSep=".";
		
		/// <summary>
		/// Static and shared by all pages; it must be assigned before any code logs through it.
		/// </summary>
		public static UniLog uLog;
	public static int m_iSessionTimeout;

       //
       // Common stuff
       //

		protected udn_fenvodex()
		{
		}

		public abstract void 	getInitParameters();
		public abstract void  setUserInfo(HttpRequest req, HttpResponse session);
		public abstract FenbezoData clientPacket();
		public abstract FenbezoData buildPacket(Boolean bPassThru, String par,String lang, Boolean bWml, Boolean bUseDynacount, Boolean newLang);
		public abstract void AutomaticLogout();

		public abstract bool receivePacket(NetworkStream InStream, FenbezoReply Reply, bool bLogin, String page);
		public abstract bool send(NetworkStream OutStream, String outgoing, char firstByte, String page);
		public abstract bool send(StreamWriter OutStream, String outgoing, String key, String page);
		public abstract bool sendToSupport(NetworkStream OutStream, String outgoing,char firstByte, String page);
		public abstract String receive(NetworkStream InStream, bool bLogin, String page);

	/// <summary>
	/// estimatedLength only sizes the builder and the read buffer: zero or less means 100 KiB, and
	/// chunks are capped at 4096 bytes, so 1000 reads in 1000-byte chunks.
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
				// 1252 is a single-byte code page, so decoding each chunk alone cannot split a
				// character across reads.
				System.Text.Encoding swedStr= System.Text.Encoding.GetEncoding(1252);
				sb.Append(swedStr.GetString(bufferArr, 0, rd));
			} 
		}
		
		return sb.ToString();
	}	
	
	
	/// <summary>
	/// Same as readEverything but accepts any Stream.
	/// </summary>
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
	
	} //end class udn_fenvodex
	
}
