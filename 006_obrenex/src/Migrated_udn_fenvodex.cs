/*
 * Serves one page request: it turns browser parameters into a query packet, sends it over TCP to a
 * back-end host and writes the reply to the browser through a template parser or an error page.
 * Page_Load drives the whole path. getInitParameters loads settings and seeds session keys,
 * clientPacket picks out the page name, buildPacket assembles the outgoing packet, sendPacket/send
 * and receivePacket/receive frame and exchange it, and FenbezoParse writes the HTML. Session state
 * carries the language table, the alternating host choice, dynacount settings and the parameter
 * letter across requests, while Global.sessionReg records logged-in sessions. Failures end in
 * ShowErrorMessage, which renders the sys_stat template with a numeric code.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace obrenex
{
	// Code has been generated from asp page: udn_fenvodex
	using System.Web.Profile;

	/// <summary>
	/// Implementing IRequiresSessionState gives the page read/write session access, which nearly
	/// every step below relies on.
	/// </summary>
	public class Migrated_udn_fenvodex : obrenex.udn_fenvodex, IRequiresSessionState
	{
		protected Label errorpage;
		protected HtmlForm Form1;
		protected HtmlGenericControl Body1;

		protected new DefaultProfile Profile
		{
			get
			{
				return ((DefaultProfile)(this.Context.Profile));
			}
		}

		protected new obrenex.Global ApplicationInstance
		{
			get
			{
				return ((obrenex.Global)(this.Context.ApplicationInstance));
			}
		}

		/// <summary>
		/// Primary back-end endpoint; each default here stays in force unless getInitParameters
		/// finds the matching setting.
		/// </summary>
		private int m_Port = 1024;
		private string m_Host = "127.0.0.1";
		/// <summary>
		/// Secondary endpoint; m_Port2 left at 0 means no secondary host, and Page_Load then always
		/// uses the primary with full retries.
		/// </summary>
		private string m_Host2 = "";
		private int m_Port2 = 0;
		private int m_SupportPort;
		/// <summary>
		/// Engine 0 selects the single-mode path through ExecuteSingle; any other value runs the
		/// attach/send/receive steps inline in Page_Load.
		/// </summary>
		private int m_Engine = 1;//Pyramid
		private bool m_bSSL = false;	
		/// <summary>
		/// Size of each socket read in receive; a reply larger than this is assembled from several
		/// reads.
		/// </summary>
		private int m_nBufLen = 8193;
		/// <summary>
		/// Attempt count and wait passed to UniAttach for a full connection attempt; the first try
		/// at an alternating host uses 1 and 1 instead.
		/// </summary>
		private int m_iTryCount = 10;		
		private int m_iTryWait = 100;	
		private int m_iSocketTimeoutDefault = 30000;
		private string m_sRoot = "";
		private int m_iMaxSessions = 0;	
		/// <summary>
		/// Non-zero makes sendPacket use first byte 2, which makes send encrypt the body.
		/// </summary>
		private int m_iCrypt = 0;	
		private string m_sDefaultLang = "sv";
		/// <summary>
		/// Chooses the leading digit ShowErrorMessage puts before the error code.
		/// </summary>
		private bool m_bPageInError = false;
		/// <summary>
		/// Only requests from this remote address can pass the payment-report check in Page_Load.
		/// </summary>
		private string m_sDtHost = "203.0.113.130";
		public static string m_sTmpImgDir;

		//optional timeout parameters
		//1. sockettimeout, time in millis for socket timeout in this connection (ex sockettimeout=30000)
		private int m_iSocketTimeout = 0;

		//logging parameters
		private int m_iLogging = 1;		
		private string m_sLoglevel = "";
		private string m_sLogDir = "C:\\tmp\\";
		private string m_sLogFileName = "udn_fenvodex.log";	
		/// <summary>
		/// Static, so it is shared by all requests; the value "0" means language files are fetched
		/// over HTTP instead of read from disk.
		/// </summary>
		private static string m_sHomedir = "0";
		/// <summary>
		/// Upper-case session keys the page manages itself; clientPacket refuses to let "sess."
		/// request parameters overwrite them.
		/// </summary>
		private static readonly string[] m_sOwnSessionKeys = { "ROOT", "ID", "HOST", "UA", "OS", "BROWSER", "LANG", "HLANG",
													   "PAR", "M_TRYHOST", "DYNCNT_COUNT", "DYNCNT_SECT", "SV.FENBEZO.LISTENER" };

		/// <summary>
		/// Passed to UniAttach as its keep-alive flag; set from the KeepConnection setting.
		/// </summary>
		private bool m_keepAlive = false;
		private bool bAjax = false;
 		
		public Migrated_udn_fenvodex()
		{
		}

		/// <summary>
		/// Settings must load first, because clientPacket and everything after it log through uLog
		/// and read the fields filled here.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			getInitParameters();

			TextWriter toClient = Response.Output;
			FenbezoData InPacket = null;

			try
			{
				// A failing clientPacket, for example a non-numeric fenmero.TIMEOUT value, ends
				// the request with only a log entry and no output.
				InPacket = clientPacket();
			}
			catch(Exception ex)
			{
				uLog.Log("Fel i clientPacket() "+ex.Message);
				return;
			}

			if(m_iSessionTimeout > 0)
				Session.Timeout = m_iSessionTimeout;

			string sHostUrl = HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath;
			string sPage = InPacket.find("fenmero.PAGE");

			//max number of sessions reached
			if(m_iMaxSessions > 0 && Global.sessionReg.hasExpired(Session.SessionID, Session.Timeout) && sPage != null && sPage.Length != 0 
				&& !sPage.Equals("h_ix1.htm") && !sPage.Equals("h_ix3.htm") && m_iMaxSessions <= Global.sessionReg.sessIds().Count)
			{
				ShowErrorMessage("905", null, toClient, sHostUrl, m_sRoot, "sys_stat", sPage, m_sHomedir, "H", null, false);
				return;
			}

			bool isDT = false;

			setUserInfo(HttpContext.Current.Request, HttpContext.Current.Response);

			// Reset per request so an Ajax call gets no content-type or charset overrides below.
			bAjax = false;
			if(Request.Params.Get("fenmero.Ajax") != null)
			{
				string sAjax = Request.Params.Get("fenmero.Ajax");
				if(sAjax.Equals("true"))
					bAjax = true;
			}

			if(Request.Params.Get("action") != null)
			{
				string action = Request.Params.Get("action");

				if(action.Equals("test"))
				{
					uLog.Log("D", "action=test");
					return;
				}

				if(action.Equals("showerr"))
				{
					uLog.Log("D", "action=showerr");
					showErr();
					return;
				}

				// A payment report is accepted only as a POST from m_sDtHost carrying $DT_NR,
				// $ORDER_ID and action cart.ORDERBET; anything else is logged and dropped with no
				// reply.
				if(action.Equals("payreport"))
				{
					// Request.Params.Get returns null when fenmero.ACTION is absent, and calling
					// Equals on it then throws before the request is logged.
					if(Request.Params.Get("$DT_NR") != null && Request.Params.Get("fenmero.ACTION").Equals("cart.ORDERBET") && Request.Params.Get("$ORDER_ID") != null 
						&& Request.RequestType.Equals("POST") && m_sDtHost.Equals(Request.UserHostAddress))
						isDT = true;

					if(!isDT)
					{
						uLog.Log("S", "Debitech payment not OK");
						uLog.Log("S", "fenmero.ACTION="+Request.Params.Get("fenmero.ACTION"));
						uLog.Log("S", "$DT_NR="+Request.Params.Get("$DT_NR"));
						uLog.Log("S", "$ORDER_ID="+Request.Params.Get("$ORDER_ID"));
						uLog.Log("S", "method="+Request.RequestType.Equals("POST").ToString());
						uLog.Log("S", "remaddr="+Request.UserHostAddress);
						return;
					}
				}
			}

			if(!bAjax)
			{
				Response.ContentType = "text/html";
				Response.AppendHeader("P3P", "CP=\"CAO PSA OUR\"");
				Response.Charset = "8859_1";
				// Response text is encoded with code page 1252, the same encoding used for the
				// socket traffic.
				Response.ContentEncoding = Encoding.GetEncoding(1252);
			}

			try
			{
				//language
				string lang = Request.Params.Get("fenmero.LANGUAGE");

				if(lang != null && !lang.Equals(""))
				{
					// An explicit language parameter wins over the cookie; it is lower-cased so
					// "EN" and "en" compare equal to the stored session value.
					lang = lang.ToLower();

					if(Session["LANG"] == null || !lang.Equals((string)Session["LANG"]))
					{
						if(!lang.Equals("sv"))
						{
							// For a non-Swedish code the session and the year-long cookie change
							// only when the file loads; a null table leaves the old language in
							// place.
							Hashtable hLang = loadLanguage(lang, sHostUrl, m_sHomedir, m_sRoot);
							if(hLang != null)
							{
								Session["hLang"] = hLang;
								Session["LANG"] = lang;

								HttpCookie cookie = new HttpCookie("PyElineLang", lang);
								cookie.Expires = DateTime.Now.AddDays(365);
								Response.SetCookie(cookie);
							}
						}
						else
						{
							// Choosing "sv" loads the file for m_sDefaultLang, yet the session and
							// cookie still record "sv".
							lang = m_sDefaultLang;
							Hashtable hLang = loadLanguage(lang, sHostUrl, m_sHomedir, m_sRoot);
							uLog.Log("D", "Laddat nytt språk "+lang);

							if(hLang != null)
								Session["hLang"] = hLang;
							else
								Session.Remove("hlang");

							Session["LANG"] = "sv";

							HttpCookie cookie = new HttpCookie("PyElineLang", "sv");
							cookie.Expires = DateTime.Now.AddDays(365);
							Response.SetCookie(cookie);
						}
					}

					// newLang is added even when the language did not change, so buildPacket still
					// sends the $13065 switch parameter.
					InPacket.addPar("newLang", "1");
				}
				else if(InPacket.find("fenmero.PAGE").IndexOf("h_ix1") != -1 || InPacket.find("fenmero.PAGE").IndexOf("h_ix3") != -1 || InPacket.find("fenmero.PAGE").IndexOf("k_ix3") != -1 
					|| InPacket.find("fenmero.PAGE").IndexOf("h_nav1") != -1 || InPacket.find("fenmero.PAGE").IndexOf("k_nav1") != -1 
					|| InPacket.find("fenmero.PAGE").IndexOf("h_login") != -1 || InPacket.find("fenmero.PAGE").IndexOf("k_login") != -1)
				{
					//language from cookie
					HttpCookieCollection cookies = HttpContext.Current.Request.Cookies;

					for(int ci = 0; ci < cookies.Count; ci++)
					{
						if(cookies[ci].Name.Equals("PyElineLang"))
						{
							lang = cookies[ci].Value;

							if(Session["LANG"] == null || !lang.Equals((string)Session["LANG"]))
							{
								if(!lang.Equals("sv"))
								{
									Session["hLang"] = loadLanguage(lang, sHostUrl, m_sHomedir, m_sRoot);
									uLog.Log("D", "Laddat nytt språk");
								}
								else
								{
									// Here the session stores m_sDefaultLang rather than "sv",
									// unlike the explicit-parameter branch above.
									lang = m_sDefaultLang;
									Hashtable hLang = loadLanguage(lang, sHostUrl, m_sHomedir, m_sRoot);

									if(hLang != null)
										Session["hLang"] = hLang;
									else
										Session.Remove("hLang");
								}

								Session["LANG"] = lang;
							}

							InPacket.addPar("newLang", "1");
							break;
						}
					}
				}

				string par = null;

				if(Request.Params.Get("p") != null)
				{
					// Only the first character of "p" is kept, and it persists in the session for
					// later requests; an empty "p" throws here and ends in error 909.
					par = Request.Params.Get("p").Substring(0, 1);
					Session["par"] = par;
				}
				else if(Session["par"] != null)
				{
					par = (string)Session["par"];
				}

				if(par == null)
					par = "";

				bool bWml = InPacket.find("fenmero.PAGE").EndsWith(".wml");
				if(bWml)
					Response.ContentType = "text/vnd.wap.wml";

				// A page ending in ".usp" or an accepted payment report marks the packet as
				// pass-through, which also exempts it from the expiry check below.
				FenbezoData OutPacket = buildPacket(InPacket.find("fenmero.PAGE").EndsWith(".usp") ? true : isDT, par, lang, bWml, 
					InPacket.find("use_dynacount").Equals("1"), InPacket.find("newLang").Equals("1"));
				FenbezoReply Reply = new FenbezoReply(Session.SessionID, m_bSSL);
				bool bLogin = false;
				bool bPacketReplyOK = false;

				string sAction = OutPacket.find("fenmero.ACTION");

				// These actions create or change a login and so skip the expiry check; their
				// success later registers the session through createSession.
				if(sAction.Equals("loginoffice") || sAction.Equals("login") || sAction.Equals("register") || sAction.Equals("pwrecover") 
					|| sAction.Equals("loginguest") || sAction.Equals("updateuser"))
				{
					bLogin = true;
				}
				else
				{
					// An unregistered or expired session gets error 802, unless the packet is
					// pass-through or the page is an entry page.
					if(hasExpired() && !OutPacket.find("fenmero.ACCESS").Equals("passthru") && sPage != null && sPage.Length != 0 
						&& !sPage.Equals("h_ix1.htm") && !sPage.Equals("h_ix3.htm"))
					{
						ShowErrorMessage("802", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
						return;
					}

					if(sAction.Equals("logout"))
						Global.sessionReg.removeSession(Session.SessionID);
				}

				//choose host
				int iTryHost = 0;
				UniAttach uSock;

				// With a secondary host configured, m_TryHost alternates between "0" and "1" on
				// each request, so requests switch between the two hosts; each first try uses a
				// single attempt.
				if(Session["m_TryHost"] == null || Session["m_TryHost"].Equals("0"))
				{
					uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 1 alltså, portnr: "+m_Port);

					if(m_Port2 != 0)
					{
						uSock = new UniAttach(m_Port, m_Host, m_Engine, 1, 1, m_iSocketTimeout, m_keepAlive);
						Session["m_TryHost"] = "1";
						iTryHost = 1;
					}
					else
					{
						uSock = new UniAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout, m_keepAlive);
					}
				}
				else
				{
					if(m_Port2 != 0)
					{
						uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 2 alltså, portnr: "+m_Port2);
						uSock = new UniAttach(m_Port2, m_Host2, m_Engine, 1, 1, m_iSocketTimeout, m_keepAlive);
					}
					else
					{
						uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 1 alltså, portnr: "+m_Port);
						uSock = new UniAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout, m_keepAlive);
					}

					Session["m_TryHost"] = "0";
					iTryHost = 0;
				}

				// In single mode ExecuteSingle performs the whole attach/send/receive/disconnect
				// cycle; a return of 9 means it failed to attach and has already written any error
				// page.
				if(m_Engine==0)//SINGLE MODE
				{
					int iRetVal = ExecuteSingle(this, uSock, HttpContext.Current.Request, toClient, OutPacket, Reply, par, lang, bWml, isDT, InPacket.find("fenmero.PAGE"));

					if(iRetVal==9)
						return;

					bPacketReplyOK = iRetVal==0;

					if(isDT)
					{
						// The payment sender gets only this fixed acknowledgement page; the host
						// reply is not rendered.
						toClient.Write("<html><head></head><body><!-- VerifyEasy_response:_OK --></body></html>");
						toClient.Close();
						uLog.Log("D", "Debitech payment report exit. DT id:"+OutPacket.find("$DT_NR"));
						return;
					}
				}
				else
				{
					// When attaching fails, a fresh UniAttach with full attempts is built for the
					// host whose turn it was, and it is used only to send a support report through
					// attachToHostSupport before error 903 is shown.
					if(!uSock.attachToHost())
					{
						if(isDT)
						{
							uLog.Log("X", "Error attachToHost for Debitech payment report. DT id:"+OutPacket.find("$DT_NR"));
						}
						else
						{
							if(iTryHost == 0)
							{
								uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 1 alltså, andra försök portnr: "+m_Port);
								uSock = new UniAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout, m_keepAlive);

								if(m_Port2 != 0)
									Session["m_TryHost"] = "1";
							}
							else if(iTryHost == 1)
							{
								if(m_Port2 != 0)
								{
									uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 2 alltså, andra försök portnr: "+m_Port2);
									uSock = new UniAttach(m_Port2, m_Host2, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout, m_keepAlive);
								}
								else
								{
									uLog.Log("D", "m_TryHost = "+Session["m_TryHost"]+" port 1 alltså, andra försök portnr: "+m_Port);
									uSock = new UniAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout, m_keepAlive);
								}

								Session["m_TryHost"] = "0";
							}

							//report to support
							if(uSock.attachToHostSupport() && sendToSupport(uSock.m_OutStream, "", '6', "w_ssinfo"))
								receive(uSock.m_InStream, false, "w_ssinfo");

							ShowErrorMessage("903", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
						}

						return;
					}

					// sends to host
					if(!sendPacket(uSock.m_Socket, uSock.m_OutStream, OutPacket, FenbezoData.QUERY, InPacket.find("fenmero.PAGE")))
					{
						if(isDT)
							uLog.Log("X", "Error sendPacket for Debitech payment report. DT id:"+OutPacket.find("$DT_NR"));
						else
							ShowErrorMessage("903", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);

						return;
					}

					// receives from host
					bPacketReplyOK = receivePacket(uSock.m_InStream, Reply, bLogin, InPacket.find("fenmero.PAGE"));

					if(!bPacketReplyOK)
					{
						if(isDT)
							uLog.Log("X", "Error receivePacket for Debitech payment report. DT id:"+OutPacket.find("$DT_NR"));
						else
							ShowErrorMessage("903", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);

						return;
					}

					uSock.disconnectHost();

					if(isDT)
					{
						toClient.Write("<html><head></head><body><!-- VerifyEasy_response:_OK --></body></html>");
						toClient.Close();
						uLog.Log("D", "Debitech payment report exit. DT id:"+OutPacket.find("$DT_NR"));
						return;
					}
				}

				// Both engine paths meet here: the raw reply text stored in Reply is parsed into
				// fields and a packet type.
				bPacketReplyOK = Reply.parsePacket();

				if(bPacketReplyOK)
				{
					switch(Reply.getType())
					{
						case FenbezoReply.TIMEOUT:
							Trace.Write("TIMEOUT");
							uLog.Log("TIMEOUT");
							ShowErrorMessage("902", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
							return;

						case FenbezoReply.ERROR:
							Trace.Write("ERROR");
							uLog.Log("ERROR");
							ShowErrorMessage("901", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
							return;

						default:
							// Any status other than "0" counts as an error and selects the PAGEX
							// or status-page branch below.
							bool bStatusError = !Reply.find("fenmero.STATUS").Equals("0");

							//language from host
							if(!bStatusError && Session["LANG"] == null)
							{
								string sLangCode = null;

								if(par.ToUpper().Equals("O"))
								{
									sLangCode = "sv";
								}
								else
								{
									try
									{
										// Reads the language code from record $22448 of section
										// "lang"; a missing record is logged and the default
										// language is used instead.
										sLangCode = Reply.findRecordInSection("lang", "$22448", 0);
									}
									catch(Exception ex)
									{
										uLog.Log("X", "Varning: Språkkod från Pyramid hittades inte. Kolla DNS/homedir Exp:"+ex.Message);
									}

									if(sLangCode == null || sLangCode.Equals(""))
										sLangCode = m_sDefaultLang;

									if(!sLangCode.ToLower().Equals("sv"))
									{
										Session["hLang"] = loadLanguage(sLangCode.ToLower(), sHostUrl, m_sHomedir, m_sRoot);
									}
									else
									{
										lang = m_sDefaultLang;
										Hashtable hLang = loadLanguage(lang, sHostUrl, m_sHomedir, m_sRoot);

										if(hLang != null)
											Session["hLang"] = hLang;
										else
											Session["hLang"] = "";
									}
								}

								Session["LANG"] = sLangCode.ToLower();
							}

							if(bLogin)
							{
								if(bStatusError)
								{
									ShowErrorMessage(Reply.find("fenmero.STATUS"), Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
									break;
								}

								// A successful login action registers the session so hasExpired
								// stops rejecting its later requests.
								createSession(2);
							}

							if(!bStatusError)
							{
								FenbezoParse us = new FenbezoParse(bWml, lang, par, m_bSSL);
								uLog.Log("D", "Parsepage: "+InPacket.find("fenmero.PAGE"));

								string sUrl = sHostUrl;
								if(!sUrl.EndsWith("/"))
									sUrl+="/";

								if(!us.ParseHtmlFile(Reply, toClient, sUrl, m_sRoot, InPacket.find("fenmero.PAGE"), m_sHomedir, "0", InPacket.find("use_dynacount").Equals("1")))
								{
									uLog.Log("Parsningen misslyckades");
									ShowErrorMessage("904", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
								}
							}
							else
							{
								FenbezoParse us = new FenbezoParse(bWml, lang, par, m_bSSL);

								// A failed reply renders the page named by fenmero.PAGEX when one
								// was sent, passing it the status code; without one the status
								// code goes to the sys_stat error page.
								if(InPacket.find("fenmero.PAGEX").Equals(""))
								{
									ShowErrorMessage(Reply.find("fenmero.STATUS"), Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
								}
								else
								{
									string sUrl = sHostUrl;
									if(!sUrl.EndsWith("/"))
										sUrl+="/";

									if(!us.ParseHtmlFile(Reply, toClient, sUrl, m_sRoot, InPacket.find("fenmero.PAGEX"), m_sHomedir, Reply.find("fenmero.STATUS"), false))
										ShowErrorMessage("904", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
								}
							}
							break;
					}
				}
				else
				{
					ShowErrorMessage("909", Reply, toClient, sHostUrl, m_sRoot, "sys_stat", InPacket.find("fenmero.PAGE"), m_sHomedir, par, lang, bWml);
				}
			}
			catch(Exception ex)
			{
				// Any unexpected exception produces error 909 using an empty reply, with no page
				// name and the default language settings.
				ShowErrorMessage("909", new FenbezoReply(m_bSSL), toClient, sHostUrl, m_sRoot, "sys_stat", "", m_sHomedir, "", null, false);
				uLog.Log("X", "Annat fel..: "+ex.Message+ex.InnerException);
			}

			Response.End();
			toClient.Close();
		}

		/// <summary>
		/// Each setting is read only if present; an exception stops the remaining reads, so later
		/// settings keep their defaults, and the failure is logged.
		/// </summary>
		public override void getInitParameters()
		{
			try
			{
				//logging
				uLog = new UniLog(m_sLogDir, m_sLogFileName, m_iLogging, m_sLoglevel);
			
				//network
				if(Config.hasValue("host"))
					m_Host = Config.getStringValue("host");

				if(Config.hasValue("port"))
					m_Port = Config.getIntValue("port");

				if(Config.hasValue("host2"))
					m_Host2 = Config.getStringValue("host2");

				if(Config.hasValue("port2"))
					m_Port2 = Config.getIntValue("port2");

				if(Config.hasValue("ssl"))
					m_bSSL = Config.getBoolValue("ssl");

				if(Config.hasValue("engine"))
					m_Engine = Config.getIntValue("engine");

				if(Config.hasValue("trycount"))
					m_iTryCount = Config.getIntValue("trycount");

				if(Config.hasValue("trywait"))
					m_iTryWait = Config.getIntValue("trywait");
	
				if(Config.hasValue("maxsessions"))
					m_iMaxSessions = Config.getIntValue("maxsessions");

				if(Config.hasValue("sockettimeout"))
					m_iSocketTimeout = Config.getIntValue("sockettimeout");

				if(Config.hasValue("buffersize"))
					m_nBufLen = Config.getIntValue("buffersize");

				if(Config.hasValue("crypt"))
					m_iCrypt = Config.getIntValue("crypt");

				//logging
				if(Config.hasValue("logging"))
					m_iLogging = Config.getIntValue("logging");				
			
				// The directory gets a trailing backslash and then has every backslash doubled,
				// e.g. D:\logs becomes D:\\logs\\.
				if(Config.hasValue("logdir"))
				{
					string tmp = Config.getStringValue("logdir");
					if(!tmp.EndsWith("\\"))
						tmp+="\\";
					
					tmp=tmp.Replace("\\","\\\\");   
					m_sLogDir = tmp;
				}
			
				if(Config.hasValue("logfilename"))
					m_sLogFileName = Config.getStringValue("logfilename");

				if(Config.hasValue("loglevel"))
					m_sLoglevel = Config.getStringValue("loglevel");

				//hemdir - för statiska språkinställningar och filläsningar (redan namn på filnamnet)
				
				if(Config.hasValue("homedir"))
				{
					string homedir = Config.getStringValue("homedir");

					if(!homedir.EndsWith("\\"))
						homedir+="\\";
				
					m_sHomedir = homedir;
				}

				if(Config.hasValue("root"))
				{
					string root = Config.getStringValue("root");

					if(!root.EndsWith("/"))
						root+="/";
				
					m_sRoot = root;
				}

				if(Config.hasValue("defaultlang"))
					m_sDefaultLang = Config.getStringValue("defaultlang");

				if(Config.hasValue("pageinerror"))
					m_bPageInError = Config.getBoolValue("pageinerror");	

				if(Config.hasValue("dthost"))
					m_sDtHost = Config.getStringValue("dthost");		
      
				if(Config.hasValue("KeepConnection"))
					m_keepAlive = Config.getBoolValue("KeepConnection");

				if(Config.hasValue("sessiontimeout"))
					m_iSessionTimeout = Config.getIntValue("sessiontimeout");
			}
			catch(Exception e)
			{
				uLog = new UniLog(m_sLogDir, m_sLogFileName, m_iLogging, m_sLoglevel);
				uLog.Log("Någon parameter har felaktigt värde. "+e.Message+" "+e.StackTrace);
			}

			// Rebuilt after all settings are read so the logger uses the final directory, file
			// name and level.
			uLog = new UniLog(m_sLogDir, m_sLogFileName, m_iLogging, m_sLoglevel);

			uLog.Open();

			// Seeded only when missing, so these keys hold the values from the session's first
			// request.
			if(Session["ROOT"]==null)
				Session["ROOT"]=m_sRoot;
   
			if(Session["ID"]==null)
				Session["ID"]=Session.SessionID;

			if(Session["HOST"]==null)
			{
				// HOST is built from the Host header plus the application path, with the scheme
				// taken from the ssl setting.
				if(m_bSSL)
					Session["HOST"] = "https://" + HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath;
				else
					Session["HOST"] = "http://" + HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath;
			}
		}
		
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		
		}

		/// <summary>
		/// Both parameters are ignored; the user agent is read from the current context, and a
		/// missing one counts as an empty string.
		/// </summary>
		public override void setUserInfo(HttpRequest req, HttpResponse session)
		{
			//Browser uppgifter...
			String sUA = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "";

			//save in session
			Session["UA"] = sUA;

			// Any agent without "Windows" in its string is classed as MAC.
			if(sUA.IndexOf("Windows")!=-1)
			{
				Session["OS"] = BROWSERTag.WIN;
			}
			else
			{
				Session["OS"] = BROWSERTag.MAC;
			}

			//for IE 4 or 5
			if(sUA.IndexOf("MSIE")!=-1)
			{
				if(sUA.IndexOf("MSIE 4")!=-1)
				{
					Session["BROWSER"] = BROWSERTag.IE45;
				}
				else
				{
					Session["BROWSER"] = BROWSERTag.IEOK;
				}
			}
			else if(sUA.IndexOf("Mozilla/4")!=-1)
			{
				Session["BROWSER"] = BROWSERTag.N4;
			}
			else
			{
				Session["BROWSER"] = BROWSERTag.NOK;
			}		
		}
		
		/// <summary>
		/// Only page names, the dynacount flag and session overrides are taken from Request.Params
		/// here; every other parameter is handled in buildPacket.
		/// </summary>
		public override FenbezoData clientPacket()
		{
			FenbezoData d = new FenbezoData();
			int i=0;

			//initmode in packet
			d.setInit(0);

			for (NameValueCollection list = HttpContext.Current.Request.Params; list.Count > i; i++)
			{
				string key = list.GetKey(i);
				string val = list.Get(i);

				//session params - only 
				if (key.ToLower().StartsWith("sess."))
				{
					// "sess.color" stores its value under Session["COLOR"]; "sess.root" maps to
					// ROOT, which is in m_sOwnSessionKeys and so is ignored.
					string keyVal = key.Substring(key.IndexOf(".") +1).ToUpper();
					if (Array.IndexOf(m_sOwnSessionKeys, keyVal) < 0)	// not the page's own entries
						Session[keyVal] = val;
				}
				else if (key.StartsWith("fenmero.TIMEOUT"))
				{
					m_iSocketTimeout = Int32.Parse(val);
				}
				else if(key.StartsWith("fenmero.PAGE(") || key.Equals("fenmero.PAGE") || key.Equals("fenmero.PAGEX"))
				{
					// An indexed page key such as fenmero.PAGE(2) is stored under the plain name
					// fenmero.PAGE.
					if (key.IndexOf("(") >= 0 )
						d.addPar(key.Substring(0, key.IndexOf("(")), val);
					else
						d.addPar(key, val);
				}
				else if (key.Equals("use_dynacount") && val.Equals("1"))
				{
					d.addPar(key, val);
				}
			}

			return d;
		}

		/// <summary>
		/// Returns a key/value table from file hk_l_&lt;lang&gt;.txt, or null when the code holds
		/// invalid file-name characters or the file cannot be read.
		/// </summary>
		private Hashtable loadLanguage(string lang, string sURL, string sHomedir, string sRoot)
		{
			string filename = null;

			StringBuilder sb = null;

			Hashtable lang_values = null;

			sb = new StringBuilder();

			try
			{
				if(lang != null && lang.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				{
					uLog.Log("X", "Ogiltig språkkod i obrenex.loadLanguage()");
					return null;
				}

				// The file path is homedir + root + name; in HTTP mode the root's slashes are
				// turned into backslashes and the file is fetched from the request's own host.
				if(!sHomedir.Equals("0"))
				{
					//load labels from section in studio file
					filename = sHomedir+sRoot+"hk_l_"+lang+".txt";
					FileStream fs = null;
					fs = new FileStream(filename, System.IO.FileMode.Open);
					sb.Append(udn_fenvodex.readEverything(fs, -1));
					fs.Close();
				}
				else
				{
					string prot;

					if(m_bSSL)
						prot="https://";
					else
						prot="http://";

					sRoot = sRoot.Replace('/', '\\');
                
					//webclient
					filename = prot+sURL+"\\"+sRoot+"hk_l_"+lang+".txt";


					using (WebClient client = new WebClient())
					using (Stream strm = client.OpenRead(filename))
						sb.Append(udn_fenvodex.readEverything2(strm, -1));
				}
				uLog.Log("Language selected="+lang+" fil: "+filename);

				StringBuilder sb2 = new StringBuilder();

				string stringrest = sb.ToString();
				// Lines are split on carriage returns, and Trim removes the line feed left at the
				// start of each following line.
				string[] lang_tmp = stringrest.Split('\r');
				string s;

				lang_values = new Hashtable(lang_tmp.Length);

				string key_tmp="";
				string val_tmp="";
				int i;

				for (i=0; lang_tmp.Length > i; i++)
				{
					s = lang_tmp[i].Trim();

					// Lines without "=", comment lines starting with "//" and blank lines are
					// skipped.
					int index = s.IndexOf("=");
					if (index== -1 || s.StartsWith("//") || s.Length==0)
					{
							continue;
					}

					key_tmp = s.Substring(0, s.IndexOf("=")).Trim();
					// The value is the text between the first "[" and the first "]" after the "=";
					// for "title = [Welcome]" the key is "title" and the value "Welcome". A line
					// lacking a bracket pair throws to the outer catch, which ends parsing and
					// returns the entries read so far.
					val_tmp = s.Substring(s.IndexOf("[", index)+1, s.IndexOf("]", index)-s.IndexOf("[", index)-1).Trim();
					
					try
					{
						// Hashtable.Add throws on a duplicate key, so the first entry for a key
						// wins; the error is logged for every language except "sv".
						lang_values.Add(key_tmp, val_tmp);
					}
					catch(Exception e)
					{
						if(!lang.Equals("sv"))
							uLog.Log("X", "Exception i obrenex.loadLanguage(): "+e.Message);
					}
				}
			}
			catch(Exception e)
			{
				if(!lang.Equals("sv"))
					uLog.Log("X", "Exception i obrenex.loadLanguage(): "+e.Message);
			}

			if(lang_values!=null)
				uLog.Log("Lang: "+lang_values.ToString());

			return lang_values;

		}

		/// <summary>
		/// Builds the query packet from the session id, date, time, optional pass-through and
		/// language-switch markers, the query and form parameters, and the parameters named in the
		/// page template, in that order, closing with fenmero.END.
		/// </summary>
		public override FenbezoData buildPacket(bool bPassThru, string par, string lang, bool bWml, bool bUseDynacount, bool newLang)
		{
			int i = 0;

			//used for datafield with multivalue from browser
			string multivalue=System.Web.HttpContext.Current.Request["multivalue"];
			string[] f1 = null;
			if(multivalue!=null)
			{
				char splitter = System.Convert.ToChar(",");
				f1 = multivalue.Split(splitter);
			}

			//used for datafield with multivalue from browser
			string multiValueRow=System.Web.HttpContext.Current.Request["multiValueRow"];
			string[] f2 = null;
			if(multiValueRow!=null)
			{
				char splitter = System.Convert.ToChar(",");
				f2 = multiValueRow.Split(splitter);
			}

			FenbezoData d = new FenbezoData();

			//used for datafield with multivalue from browser
			MultiValue[] mv1 = new MultiValue[100];
			MultiValue[] mv2 = new MultiValue[100];
			int count1 = 0;
			int count2 = 0;

			//initmode in packet
			d.setInit(0);

			d.addPar("fenmero.SESSION", Session.SessionID);	
			d.addPar("fenmero.DATE", DateTime.Now.ToString("yyyy-MM-dd"));
			d.addPar("fenmero.TIME", DateTime.Now.ToString("HH:mm:ss:SSS"));

			if(bPassThru)
				d.addPar("fenmero.ACCESS", "passthru"); //ska ej loggas

			if(newLang)
			{
				string sLangSwitch = lang==null?"":lang;
				d.addPar("$13065", sLangSwitch);
			}

			//used for datafield with multivalue from browser
			int j = 0;
			int l=0;

			try
			{
				//encoded!!
				HttpContext.Current.Request.ContentEncoding = System.Text.Encoding.GetEncoding(1252);

				//get params
				NameValueCollection list = new NameValueCollection();

				// Query-string entries go in before form entries; NameValueCollection joins the
				// values of a key present in both into one comma-separated value.
				while (HttpContext.Current.Request.QueryString.Count > l)
				{
					list.Add(HttpContext.Current.Request.QueryString.GetKey(l), HttpContext.Current.Request.QueryString.Get(l));
					l++;
				}

				while (HttpContext.Current.Request.Form.Count > j)
				{
					list.Add(HttpContext.Current.Request.Form.GetKey(j), HttpContext.Current.Request.Form.Get(j));
					j++;
				}

				//add post and params
				for (; list.Count > i; i++)
				{
					string key = list.GetKey(i);

					//encoded!!
					HttpContext.Current.Request.ContentEncoding = System.Text.Encoding.GetEncoding(1252);

					System.Text.Encoding.UTF8.GetDecoder();

					string val = list.Get(i);

					if(key.Equals("$21"))
					{
						//$21 FreeText Added 
						val = encodeLineBreaks(val);
					}
					else if(key.ToLower().StartsWith("dynacount") && val!=null && !val.Equals(""))
					{
						//If the value is off, remove that Dyncount val from Session
						if(val.Equals("off"))
						{
							HttpContext.Current.Session.Remove("dyncnt_count");
							HttpContext.Current.Session.Remove("dyncnt_sect");
						}
						else
						{
							//if value exists do this...
							try
							{
								//get section from current key
								string sUpdSect = key.Substring(key.IndexOf("_")+1);

								HttpContext.Current.Session["dyncnt_count"] = val;
								HttpContext.Current.Session["dyncnt_sect"]  = sUpdSect;
							}
							catch(Exception)
							{
								//remove the param from session integer array - in fact remove the array
								HttpContext.Current.Session.Remove("dyncnt_count");
								HttpContext.Current.Session.Remove("dyncnt_sect");
							}
						}
					}
					else if(key.Equals("login_NAME") || key.Equals("login_PASSWORD"))
					{
						// Login fields are decoded by decryptLogin unless the page is WML.
						if(!bWml)
							val = decryptLogin(val);
					
					}
					else if(key.Equals("$DT_NR"))
					{
						d.addParNoDupl("$ORDER_DATE", DateTime.Now.ToString("yyyyMMdd"));
						d.addParNoDupl("$ORDER_TIME", DateTime.Now.ToString("HH.mm.ss"));
					}

					// Page keys come only from clientPacket, so the query and form copies of them
					// are never added here.
					if(!key.StartsWith("fenmero.PAGE(") && !key.Equals("fenmero.PAGE") && !key.Equals("fenmero.PAGEX"))	//do not allow hack of page
					{
						//handle indexized parameter
						if(key.IndexOf("(") >= 0 )
						{							
							if(f1 != null)
							{
								for(int k=0;k<f1.Length;k++)
								{
									// For a listed field, its values are split by whether the
									// field is the row field: row values go to mv1 and the others
									// to mv2, with the number inside the parentheses as the index.
									if(f1[k].Equals(key.Substring(0, key.IndexOf("("))))
									{
										if(f2 != null && !f2[0].Equals(""))
										{
											string name = key.Substring(0, key.IndexOf("("));
											int index = System.Convert.ToInt32(key.Substring(key.IndexOf("(")+1, key.IndexOf(")")-key.IndexOf("(")-1));
											if(name.Equals(f2[0]))
											{																	
												mv1[count1] = new MultiValue();
												mv1[count1].addNew(index, name, val);
												count1++;
											}
											else
											{
												mv2[count2] = new MultiValue();
												mv2[count2].addNew(index, name, val);
												count2++;	
											}
										}
										else
											d.addPar(key, val);
									}
									else
									{
										// This runs once for each listed name that differs from
										// the key, adding the key's plain name each time.
										d.addParNoDupl(key.Substring(0, key.IndexOf("(")), val);										
									}
								}
							}
							else
							{
								d.addParNoDupl(key.Substring(0, key.IndexOf("(")), val);
							}
						}
						else
						{
							d.addParNoDupl(key, val);
						}
					}
				}

				// Pairs each row value with the other fields at the same index: with
				// multiValueRow=row, row(1)=A17 and qty(1)=5 produce the parameter qty(A17)=5.
				for(int k=0;k<count1;k++)
				{
					for(int u=0;u<count2;u++)
					{
						if(mv1[k].index==mv2[u].index)
						{
							d.addPar(mv2[u].name+"("+mv1[k].value+")", mv2[u].value);
						}
						
					}
				}

			}
			catch(Exception e)
			{
				uLog.Log("X", "ERROR 2:"+e.Message);
			}

			try 
			{					
				// get the template file and scan template for the referring parameters to be sent out			
				int ii=0;

				//get params
				NameValueCollection list = HttpContext.Current.Request.Params;

				// Scans each requested page template so ScanHtmlFile can add the parameters the
				// template refers to.
				for(;list.Count > ii;ii++)
				{
					string key = list.GetKey(ii);
					string val = list.Get(ii);

					if(key.StartsWith("fenmero.PAGE(") || key.Equals("fenmero.PAGE"))
					{						
						FenbezoParse us = new FenbezoParse(bWml, lang, par, m_bSSL);
						us.ScanHtmlFile(d, HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath, m_sRoot, val, m_sHomedir, bUseDynacount);

						if (val.Length > 7)
						{
							// A page name whose characters 3 to 6 are "btre" also sends the
							// request's VA value as fenmero.KEY; names of 7 characters or fewer
							// are skipped.
							if(val.Substring(3,4).Equals("btre"))
								d.setParNoDupl("fenmero.KEY", HttpContext.Current.Request["VA"]);
						}
					}
				}
			}
			catch(Exception e)
			{
				uLog.Log("X", "ERROR 3:"+e.Message);
			}
				
			d.addPar("fenmero.END", "");
			return d;
		}

		protected bool hasExpired()
		{
			SessionRegister sessreg = Global.sessionReg;

			// A session counts as expired when it is missing from the registry or the registry
			// reports it past the session timeout.
			return (!sessreg.containsSession(Session.SessionID)) || sessreg.hasExpired(Session.SessionID,Session.Timeout);
		}

		protected  bool thisSession()
		{
			//get sessionMap
			SessionRegister sessreg = null;

			try
			{
				//get sessreg from global class
				sessreg=Global.sessionReg;

				uLog.Log("D", "thisSession: "+this.Session.SessionID+Convert.ToString(sessreg.containsSession(this.Session.SessionID)));
			}
			catch(Exception)
			{}

			uLog.Log("D", "thisSession: "+this.Session.SessionID+Convert.ToString(sessreg.containsSession(this.Session.SessionID)));
    
			// Returns whether the registry holds the current session, logging the result.
			return sessreg.containsSession(this.Session.SessionID);
		}

		protected void ShowErrorMessage(string error, FenbezoReply Reply, TextWriter toClient, string sURL, string sRoot, string sHtmlTemplate, 
			string sOrigfile, string sHomedir, string par, string lang, bool bWml)
		{
			try
			{
				if(m_bPageInError)
				{
					// The code is prefixed with the m_bPageInError digit and followed by the
					// requested page: error 903 on page h_ix1.htm becomes "0903;h_ix1.htm".
					error = "1"+error+";"+sOrigfile;
				}
				else
				{
					error = "0"+error+";"+sOrigfile;
				}

				FenbezoParse us = new FenbezoParse(bWml, lang, par, m_bSSL);
				string sUrl = HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath;

				if(!sUrl.EndsWith("/"))
					sUrl+="/";

				// The sys_stat template is always rendered and its URL built from the Host header;
				// the writer is then closed, so nothing else reaches the client.
				us.ParseHtmlFile(Reply, toClient, sUrl, sRoot, "sys_stat", sHomedir, error, false);
  
				toClient.Close();
			}
			catch (Exception e)
			{
				uLog.Log("X", "Exception i obrenex.ShowErrorMessage(): "+e.Message);
				System.Console.WriteLine(e.Message);
			}
		}

		//Pyramid
		protected int ExecuteSingle(udn_fenvodex us, UniAttach uSock, HttpRequest req, TextWriter toClient, FenbezoData Query, FenbezoReply Reply, 
			string par, string lang, bool bWml, bool isDT, string sWTSpage)
		{
			bool bPacketReplyOK = false;

			//attach
			if(!uSock.attachToHost())
			{
				if(isDT)
					uLog.Log("X", "Error attachToHost, single engine, for Debitech payment report. DT id:"+Query.find("$DT_NR"));
				else if(toClient!=null && !isDT)
				{
					ShowErrorMessage("903", Reply, toClient, HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath, 
						m_sRoot, "sys_stat", sWTSpage, m_sHomedir,  par, lang, bWml);
				}

				return 9;//To stop program from sending output to TextWriter on Page_load
			}

			// sends to host
			if(sendPacket(uSock.m_Socket, uSock.m_OutStream, Query, FenbezoData.QUERY, sWTSpage)) 
			{
				// receives from host
				bPacketReplyOK = receivePacket(uSock.m_InStream, Reply, false, sWTSpage);	
			}
			else
			{
				if(isDT)
					uLog.Log("X", "Error sendPacket, single engine, for Debitech payment report. DT id:"+Query.find("$DT_NR"));
				else if(toClient!=null)
				{
					ShowErrorMessage("903", Reply, toClient, HttpContext.Current.Request.Headers.Get("host")+HttpContext.Current.Request.ApplicationPath, 
						m_sRoot, "sys_stat", sWTSpage, m_sHomedir,  par, lang, bWml);
				}
			}

			// Reached after every successful attach, whether the send succeeded or not.
			uSock.disconnectHost();

			if(bPacketReplyOK)
				return 0;
			else
				return 1;

		}

		protected bool sendPacket(TcpClient sSocket, NetworkStream OutStream, FenbezoData FenbezoPacket, int type, string page)
		{
			Trace.Write("sendPacket()");

			char firstByte;
			string sPacket = null;

			// No socket means no packet text, which makes the method return false without writing
			// anything.
			if(sSocket != null)
				sPacket = FenbezoPacket.buildPacket(type);

			if(sPacket == null)
				return false;

			// m_iCrypt selects the first byte of the frame, and send encrypts the body only when
			// that byte is 2.
			if(m_iCrypt == 0)
				firstByte = '\0';
			else
				firstByte = '\u0002';

			return send(OutStream, sPacket, firstByte, page);
		}

		/// <summary>
		/// Sends a logout packet for the current session to the primary host with full attempts;
		/// the reply is parsed, but its result is not used.
		/// </summary>
		public override void AutomaticLogout()
		{
			FenbezoData OutPacket = this.buildLogoutPacket();
			FenbezoReply akt_ut = new FenbezoReply(m_bSSL);
			UniAttach uSock = new UniAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout);

			if(m_Engine==0)//SINGLE MODE
			{
				int iRetVal = ExecuteSingle(this, uSock, null , null, OutPacket, akt_ut,  "", m_sDefaultLang, false, false, "");
				
				if(iRetVal==9)
					return;
			}
			else
			{
				if(!uSock.attachToHost())
				{
					return;
				}

				// sends to host
				if(sendPacket(uSock.m_Socket, uSock.m_OutStream, OutPacket, FenbezoData.QUERY, "automaticLogout")) 
				{
					// receives from host
					receivePacket(uSock.m_InStream, akt_ut, false, "automaticLogout");	
				}

				uSock.disconnectHost();
			}

			akt_ut.parsePacket();

		}

		/// <summary>
		/// receive's "ERROR" marks the reply as an error yet returns true, so Page_Load continues
		/// to parsePacket; "FALSE" returns false, which shows error 903.
		/// </summary>
		public override bool receivePacket(NetworkStream InStream, FenbezoReply Reply, bool bLogin, string page)
		{
			Trace.Write("receivePacket()"+bLogin+" "+page);

			string pp = receive(InStream, bLogin, page);
			
			if (pp.Equals("ERROR"))
			{
				Reply.setPacketERROR();
				return true;
			}
			else if (pp.Equals("FALSE"))
			{
				Reply.setPacketERROR();
				return false;
			}
			else
			{
				Reply.setPacket(pp);
				return true;
			}
		}

		/// <summary>
		/// Adds the session to the shared registry and attaches one BindingListener, stored under a
		/// session key so later calls reuse it.
		/// </summary>
		protected void createSession(int iMode /* 0=doget 1=dopost 2=doboth*/)
		{
			//create sessionreg entry for RequestDispatcher
			try
			{
				Global.sessionReg.addSession(this.Session.SessionID, System.DateTime.Now);
				uLog.Log("D", "createSession session: "+Session.SessionID);
			}
			catch(Exception e)
			{
				uLog.Log("X", "createSession error adding session to sessreg: "+e.Message);
			}

			//create binding listener
			if(Session["sv.fenbezo.listener"]==null)
			{
				BindingListener bl = new BindingListener(this, iMode, 0);
			
				Session["sv.fenbezo.listener"] = bl;
			}
		}

		private string encodeLineBreaks(string message)
		{
			return message;
		}

		/// <summary>
		/// The first pass expands entities of exactly three digits: "&amp;#065;" becomes the
		/// character with code 65; other text is copied unchanged.
		/// </summary>
		private string decryptLogin(string instring)
		{
			StringBuilder tmps = new StringBuilder();

			int charCode;
    
			for(int jj=0; jj<instring.Length; jj++)
			{
				charCode = instring[jj];
    
				if(instring.Length>(jj+5) && instring[jj]== '&' && instring[(jj+1)] == '#' && instring[jj+5] == ';')
				{
					tmps.Append((char)Int32.Parse(instring.Substring(jj+2, 3)));
					jj+=5;					
				}
				else
				{
					tmps.Append((char)charCode);
				}
			}
    
			//AC2 - unvaild characters have been replaced with fenbezo codes.
			string s1 = tmps.ToString();
			int index2;
			int out2;
			int type;

			tmps = new StringBuilder();

			for(int ii=0; ii<s1.Length; ii++)
			{
				// index2 is the length rounded down to a multiple of ii+1: for length 5 the
				// positions give 5, 4, 3, 4, 5.
				index2 = s1.Length - s1.Length%(ii+1);
				type = s1[ii];


				// The twelve listed character codes are kept as they are and not shifted.
				if(type==228 || type==229 || type==246 || type== 214 || type== 197 || type== 196 || type== 198 || type==216 || type==220 || type==230 || type==248 || type==252)
				{
					tmps.Append((char)type);
				}
				else
				{					
					//if unprintable char, make to printable
					if((type - index2) < 32)
						type+=95;

					out2 = type - index2;
					tmps.Append((char)out2);
				}
			}

			return tmps.ToString();
		}

		public override bool send(NetworkStream OutStream, String outgoing, char firstByte, String page)
		{
			try
			{
				// The frame header is the first byte plus a seven-digit length counting the eight
				// header characters: a 100-character body gives "0000108".
				String sLen = "000000"+Convert.ToString(outgoing.Length + 8);
				String sLen2 = sLen.Substring(sLen.Length-7);
			
				if(firstByte == 2)
				{
					UniCrypt c = new UniCrypt();
					outgoing = ""+firstByte+""+sLen2+c.encrypt("<CRYPT_KEY>", outgoing);
				}
				else
				{
					outgoing = ""+firstByte+""+sLen2+outgoing;
				}
				
				uLog.Log("D", "***********Send ("+page+") ***********************************************");
				outgoing.Replace("\r", "\r\n");

				uLog.Log("D", outgoing);
				
				try 
				{
					// Bytes are encoded with code page 1252, where each character becomes one
					// byte, so the string length matches the byte count.
					OutStream.Write(Encoding.GetEncoding(1252).GetBytes(outgoing), 0, outgoing.Length);

					OutStream.Flush();
				}
				catch(System.IO.IOException e) 
				{
					uLog.Log("X","Cryptation-no");
					uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
					return false;
				}
				
				return true;
			}
			catch(System.Exception e) 
			{
				uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
				return false;
			}
		}
    
		public override bool send(System.IO.StreamWriter OutStream, String outgoing, String key, String page)
		{
			try
			{
				String sLen = "000000"+Convert.ToString(outgoing.Length + 8);
				// The key takes the place of the first byte and the length is padded to fill eight
				// characters: key "AB" with a 10-character body gives "AB000018".
				String sLen2 = sLen.Substring(sLen.Length - (8 - key.Length));
				             
				outgoing = key + sLen2 + outgoing;
                
				uLog.Log("D", "***********Send ("+page+") ***********************************************");

				uLog.Log("D", outgoing);
				
				try 
				{
					OutStream.Write(outgoing);
					OutStream.Flush();
				}
				catch(System.IO.IOException e) 
				{
					uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
					return false;
				}
				
				return true;
			}

			catch(System.Exception e) 
			{
				uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
				return false;
			}
			
		}

		/// <summary>
		/// Support frames carry no length: an unencrypted body follows the first byte and nine
		/// spaces, and an encrypted body follows the first byte directly.
		/// </summary>
		public override bool sendToSupport(System.Net.Sockets.NetworkStream OutStream, String outgoing, Char firstByte, String page)
		{
			try
			{
				String sLen = "";
			
				if(firstByte == 2)
				{
					UniCrypt c = new UniCrypt();
					outgoing = ""+firstByte+""+sLen+c.encrypt("<CRYPT_KEY>", outgoing);
				}
				else
				{
					outgoing = ""+firstByte+"         "+outgoing;
				}
				
				uLog.Log("D", "***********Send ("+page+") ***********************************************");
				outgoing.Replace("\r", "\r\n");

				uLog.Log("D", outgoing);			
				
				try 
				{
					OutStream.Write(Encoding.GetEncoding(1252).GetBytes(outgoing), 0, outgoing.Length);

					OutStream.Flush();
				}
				catch(System.IO.IOException e) 
				{
					uLog.Log("X","Cryptation-no");
					uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
					return false;
				}
				
				return true;
			}
			catch(System.Exception e) 
			{
				uLog.Log("X","Server no longer responding (in send), shutting down " + e.Message);
				return false;
			}
		}

		protected FenbezoData buildLogoutPacket()
		{
			FenbezoData OutPacket = new FenbezoData();

			//initmode in packet
			OutPacket.setInit(0);
			OutPacket.addPar("fenmero.SESSION", System.Web.HttpContext.Current.Session.SessionID);
			OutPacket.addPar("fenmero.DATE", DateTime.Now.ToString("yyyy-MM-dd"));
			OutPacket.addPar("fenmero.TIME", DateTime.Now.ToString("HH:mm:ss:SS"));
			OutPacket.addPar("fenmero.ACTION", "logout");			
			OutPacket.addPar("fenmero.END", "");

			return OutPacket;
		}

		/// <summary>
		/// Returns the reply body, "ERROR" when the stream ends early, or "FALSE" on an IOException
		/// or any other exception, such as a non-numeric length field.
		/// </summary>
		public override string receive(System.Net.Sockets.NetworkStream InStream, bool bLogin, string page)
		{
			string incoming, s;
			UniCrypt c = new UniCrypt();
			char firstByte;
			int packetlen;
			bool receivedpacket = false;
			int len = 0;
	
			try
			{
				BufferedStream fromserver = new BufferedStream(InStream);

				//New for C#
				byte[] incomingByte;
				int bytesRead;

				try
				{
					incomingByte = new byte[m_nBufLen];
		
					bytesRead = fromserver.Read(incomingByte, 0, m_nBufLen);

					Encoding encoding = Encoding.GetEncoding(1252);
                
					if (bytesRead!=0) 
					{
			
						// The whole buffer is decoded, so a read shorter than the buffer leaves
						// NUL characters at the end; finding one means only bytesRead-8 characters
						// are kept.
						incoming = encoding.GetString(incomingByte);

						int newEnd = incoming.Length;
						newEnd = (incoming.IndexOf("\0", 0));
						firstByte = incoming[0];
						// The seven-digit length includes the eight header bytes, so the body is
						// complete once len reaches packetlen-8; a header of 108 followed by 100
						// body bytes arrived in one read ends at once.
						packetlen = Int32.Parse(incoming.Substring(1,7));
			
						if (newEnd < 0) 
						{
							incoming = incoming.Substring(8);
						}
						else 
						{
							incoming = incoming.Substring(8, bytesRead-8);
						}
					
						s = incoming;
				
						len = bytesRead-8;
						if (bytesRead == packetlen)
						{
							receivedpacket = true;
						}
				
						while(receivedpacket == false)
						{
				
							incomingByte = new byte[m_nBufLen];
							bytesRead = fromserver.Read(incomingByte, 0, m_nBufLen);
					
							// A zero-byte read before the length is reached means the host closed
							// the connection mid-reply.
							if (bytesRead <= 0) 
							{
								return "ERROR";
							}
					
							incoming = encoding.GetString(incomingByte);
							incoming = incoming.Substring(0, bytesRead);

							s = s + incoming;
					
							len = len + bytesRead;
					
							if (len == packetlen-8) 
							{
								receivedpacket = true;
							}
				
						}
			
					}
					else 
					{
						return "ERROR";
					}
				
					if (firstByte == 2)
					{
						// First byte 2 marks an encrypted body, decrypted as a whole after
						// reassembly.
						s = c.decrypt("<CRYPT_KEY>", s);
					}
				}
				catch(System.IO.IOException e) 
				{
					uLog.Log("X","receive: IOException "+e.Message);
					return "FALSE";
				}

				uLog.Log("D", "******Reply ("+page+") **************************************************");
				uLog.Log("D", s);
				uLog.Log("D", s);
        
				return s;
			}
			catch(Exception e) 
			{
				uLog.Log("X","receivePacket error");
				uLog.Log("X","receive: Exception "+e.Message);
				return "FALSE";
			}
		}

		//testfunction for error page
		protected void showErr()
		{
			try
			{		
				Response.ContentType = "text/html";		
				TextWriter toClient = Response.Output;

				//get parameters			
				string myError = Request.Params.Get("page");
		
				toClient.Flush();
				toClient.Close();

				errorpage.Visible = true;
				errorpage.Text=HttpUtility.HtmlEncode(myError);

			}
			catch(Exception e)
			{
				uLog.Log("error in showErr()");
				uLog.Log("X", e.Message);
			}
		}
	}
}
