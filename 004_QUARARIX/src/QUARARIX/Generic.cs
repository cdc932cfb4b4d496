using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace QUARARIX
{
	/// <summary>
	/// Serverside functions for QUARARIX WEB
	/// </summary>
	public class Generic
	{
		////////////////////////////////////////////////
		//
		// C O N S T A N T S 
		// from quararix.h

		public const int FM_TYPE_TEXT			= 0x54   					;//	/* Текстовая строка. */
		public const int FM_TYPE_DATA			= 0x44   					;//	/* Строка данных. */
		public const int FM_TYPE_EDITM			= 0x454D  					;//	/* Многострочный редактор. */
		public const int FM_TYPE_BITM3D			= 0x4233   					;//	/* 3D-компонент для битового образа. */
		public const int FM_TYPE_PUSH			= 0x5042  					;//	/* Кнопка. */
		public const int FM_TYPE_CHECK			= 0x5842  					;//	/* Флаг. */
		public const int FM_TYPE_RADIO			= 0x5242  					;//	/* Радио-кнопка. */
		public const int FM_TYPE_COMBO			= 0x4342  					;//	/* Комбо-блок. */
		public const int FM_TYPE_COMBOED		= 0x4345  					;//	/* Комбо-блок с полем ввода фиксированной длины. */
		public const int FM_TYPE_LISTBOX		= 0x4C42  					;//	/* Листбокс. */
		public const int FM_TYPE_BITMAP			= 0x424D   					;//	/* Битовый образ. */
		public const int FM_TYPE_WINDOW			= 0x5757  					;//	/* Окно. */
		public const int FM_TYPE_TAB			= 0x5442  					;//	/* Закладки. */
		public const int FM_TYPE_FRAME			= 0x4652			  		;//	/* Рамка фиксированного размера. */
		public const int FM_TYPE_FRAMEU			= 0x4655			  		;//	/* Рамка изменяемого размера. */
		public const int FM_TYPE_GROUP			= 0x4742  					;//	/* Группа. */
		public const int FM_TYPE_GRID			= 0x4752  					;//	/* Таблица. */
		public const int FM_TYPE_DATE			= 0x4450  					;//	/* Дата. */
		public const int WTSE_SYSTEM_ERROR		= 29		  				;//	/* Внутренняя ошибка WinTerm */
		public const int WM_INITDIALOG			= 0x0110					;//  /* include WM_DIALOGFIRSTMSG msg */
		public const int WM_COMMAND				= 0x0111					;// /* include WM_DIALOGFIRSTMSG msg */
		public const int WM_GENERICFLAGS		= 1127						;//  /* установка динамических флагов */
		public const int WM_FRAMECMD			= 1132						;// непосредственные команды для фреймов
			public const int WM_FRAMECTRL		= 1133						;// посылка сообщения дочернему фрейму
		public const int WM_TIMER				= 0x0113					;// таймер
		public const int WM_ACTIVATE			= 6							;// и отключим его
		public const int WM_BROADCAST			= 1125						;// посылка сообщения всем диалогам в стеке
		public const int LBN_DBLCLK				= 2 						;//  /* two-clicked */
		public const int FLAGS_HYPERLINK		= 0x00000800				;//
		public const int FLAGS_UPLOAD			= 0x00001000				;//
		public const int FLAGS_LCLINK			= 0x00400000				;//	/* Ссылка-литерал - параметры вычисляются клиентом  */
		public const int FLAGS_PASSWD			= 0x00000800				;//
		public const int FLAGS_WANT_CLICK		= 0x00002000				;//	/* вызывать обработчик click если щелчок по ссылке */
		public const int FLAGS_RIGHT			= 0x00000040				; /* хотим, чтобы текст стоял справа */
		public const int FLAGS_CENTER			= 0x00000020				; /* хотим, чтобы текст стоял по центру */
		public const int FLAGS_TEXTVIEW			= 128						;
		public const int FLAGS_LINK				= 256						;
		public const int FLAGS_HIDDEN			= 0x00800000				;// не выводить на экран
		public const int FLAGS_WANT_SELCHANGE	= 0x00000800				;// отлавливать сообщения об изменении селекшина
		public const int FLAGS_TABSTOP			= 8							;//	/* хотим лист check- и radio- кнопок */
		public const int FLAGS_WANT_MODIFIED	= 0x00000400				;// отлавливать сообщения об модификации значения
		public const int FLAGS_WANT_LOSTFOCUS	= 0x00000001				;// вызывать обработчик при потере фокуса
		public const int FLAGS_WANT_GOTFOCUS	= 0x00000002				;// вызывать обработчик при установке фокуса
		public const int FLAGS_WANT_DBLCLK		= 0x00001000				;//  вызывать обработчик double click
		public const int FLAGS_READONLY			= 4							;// для строк данных
		public const int FLAGS_UNICB			= 4							;// для комбобоксов
		public const int FLAGS_SPANROWS			= 0x01000000				;// расширить ячейку по табличным строкам
		public const int FLAGS_SPANCOLS			= 0x02000000				;// расширить ячейку по столбцам таблицы
		public const int FLAGS_LITERAL			= 0x04000000				;// значение - клиентский литерал
		public const int FLAGS_COOKIE			= 512						;//	/* Использовать cookie */
		public const int FLAGS_FLATBTN			= 4							;// Флет-кнопка */
		public const int FLAGS_BM_STRETCH		= 0x00200000				;// битмап будет растянут по окну компонента
		public const int FLAGS_2STATE			= 256						;// используется для FM_TYPE_BITMAP чтобы оставить старый образ

		// some general defines:
		public const int MAIN_FRAME		 = 0;
		public const int LEFT_FRAME		 = 1;
		public const int TOP_FRAME	  	 = 2;
		public const int RIGHT_FRAME	 = 3;
		public const int BOTTOM_FRAME	 = 4;
		
		public const int PARENT_OPENER	= -1;
		
		
		// used in process function :  LOWORD(wParam)??
		public const int EN_SETFOCUS	= 256;
		public const int EN_KILLFOCUS	= 512;
		public const int EN_TEXTCHANGED	= 30;

		// for font
		public const int FONT_FLAGS_ULINE		= 0x00000001;
		public const int FONT_FLAGS_BOLD		= 0x00000002;
		public const int FONT_FLAGS_ITALIC		= 0x00000004;
		
		public const int UNI_DESCRIPTION		= 35;
		
		// from TerminalService/Xnet.h
		public const int FENMERO_CONNECTION_TIMEOUT		= 20;

		// from Xtypes.h
		public const int DATA_CRYPT		= 0x00000002;

		// from XNetMsgs.h
		public const int LCBASEID		= 31500;

		// for Password encryption/decryption
		public const string CRYPT_KEY		= "$Fenbezo$";

		// default Web values
		public const string DEFAULT_FONT	= "Tahoma";
		public const string DEFAULT_IMAGEMAP = "image";

		/// <summary>
		/// Constructor : Get user agent
		/// </summary>
		public Generic() 
		{
			string sa = (HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "?").ToLower();
			m_bMSIE = sa.IndexOf("netscape") == -1 && sa.IndexOf("firefox") == -1;
		}


		/// <summary>
		/// Check for trailing '\' in directory spec
		/// </summary>
		/// <param name = "sDir" or File name></param>
		/// <returns>checked sDir></returns>
		public static string AddSlash(string sDir)
		{
			if (sDir.Length > 0)
				if (sDir[sDir.Length - 1] != '\\')
					return sDir + @"\";  
			return sDir;
		}


		/// <summary>
		/// Get the log directory with trailing slash
        /// </summary>
        /// <returns></returns>
		public string GetLogDir()
		{
			if (!(m_sLogDir.Length > 0))
                // if we were unable to obtain
				// LogDir, use default instead
				m_sLogDir = HttpContext.Current.Server.MapPath(null);
			return AddSlash(m_sLogDir);
		}


		/// <summary>
		/// Read settings from file (or Registry in the future)
		/// </summary>
		/// <param name="sInetAddr">Server IP address or hostname</param>
		/// <param name="nPort">Port that QUARARIX server listens</param>
		/// <param name="sStartDlg">Quararix dialog file name</param>
		/// <param name="sArgs">QUARARIX dialog arguments</param>
		/// <param name="bPhoneDevice">True if client is phone device</param>
		public void GetStartParams(ref string sInetAddr, ref int nPort, ref string sStartDlg, ref string sArgs, ref bool bPhoneDevice)
		{
            string sSettingsArgs = "", sLogin = " ", sPasswd = " ";
		    bool bSmallDevice = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice;
		    m_sLogDir = "";
		    if (!GetStartParamsFile(ref sInetAddr, ref nPort, ref sStartDlg, ref sSettingsArgs, ref bSmallDevice, ref bPhoneDevice))
		        GetStartParamsReg(ref sInetAddr, ref nPort, ref sStartDlg, ref sSettingsArgs, ref bSmallDevice, ref bPhoneDevice);
		    Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice = bSmallDevice ? true : bPhoneDevice;

			if (HttpContext.Current.Request.Params["LOGIN"] != null) sLogin = HttpContext.Current.Request.Params["LOGIN"];	
			if (HttpContext.Current.Request.Params["PASSWD"] != null) sPasswd = HttpContext.Current.Request.Params["PASSWD"];	
			sArgs = String.Format("'{0}' '{1}' '{2}'", sLogin, sPasswd, sSettingsArgs);
            if (sStartDlg == null || sStartDlg.Length <= 0) sStartDlg = "aspmain.d";
			if (sInetAddr == null || sInetAddr.Length <= 0) sInetAddr = "localhost";
			if (nPort == 0) nPort = 5000;
		}


        public static bool MatchPhoneDevice(string sa, out int nWidth)
        {
			string sPath = AddSlash(HttpContext.Current.Server.MapPath(null));
			string sFileName = sPath + "devices.xml";
			sa = sa.ToLower();
			nWidth = 0;
			bool bPhoneDevice = false;

			if ( System.IO.File.Exists(sFileName) )
			{
				try
				{
					XmlTextReader reader = new XmlTextReader(sFileName);
					reader.XmlResolver = null;
					bool bDevicesFound = false;
					bool bFound = false;
					while (reader.Read() && !bFound)
					{
						if (bDevicesFound == true)
						{
							string name = XmlConvert.DecodeName(reader.Name);
							if (reader.Depth==1 && name.Length > 0 && sa.IndexOf(name.ToLower()) > -1)
							{
								bFound = bPhoneDevice = true;
								while (reader.Read() && nWidth == 0)
								{
									if (reader.Depth==2 && reader.Name.ToLower() == "width" && reader.Read())
										nWidth = Int32.Parse(reader.Value);
								}
							}
						}
						else
						{
							if (reader.Name.ToLower() == "devices")
								bDevicesFound = true;
						}
					}
				}
				catch(Exception)
				{
				}
			}
			return bPhoneDevice;
        } // public static bool MatchPhoneDevice()



		/// <summary>
		/// Get the startup parameters from (setup.ini) file
		/// Generic class can be instantiated but not used, this enables caller, to test
		/// if parameters are properly set
		/// </summary>
		/// <param name="sInetAddr">Server IP address</param>
		/// <param name="nPort">Server Port to connect to</param>
		/// <param name="sStartDlg">Dialog to start with</param>
		/// <param name="sArgs">Startup dialog arguments</param>
		/// <param name="bPhoneDevice">Terminal connects from mobile phone device</param>
		/// <returns>true if setup file found</returns>
/*
				inetaddr = localhost
				port = 5000
				logdir = 
				startdlg = onettuli.d
				args = ja quararix
				devtype=0 - default normal desktop format
				devtpye=1 - small device like PocketPC
				devtpye=2 - mobile phone WAP device
*/
		private bool GetStartParamsFile(ref string sInetAddr, ref int nPort, ref string sStartDlg, ref string sArgs, ref bool bSmallDevice, ref bool bPhoneDevice)
		{
			int n;
			string sPath = AddSlash(HttpContext.Current.Server.MapPath(null));
			string sFileName = sPath + "settings.ini";
			bool bRet = false;
			
			if ( System.IO.File.Exists(sFileName) )
			{
				try
				{
					StreamReader file = new StreamReader(sFileName);
					string line, value;
					while((value = line = file.ReadLine()) != null)
					{
						line = line.ToLower();
						if (line.IndexOf("inetaddr") >=0 && (n = line.IndexOf("=")) > 0)
						{
							sInetAddr = value.Substring(n+1).Trim();
							bRet = true;
						}
						if (line.IndexOf("port") >=0 && (n = line.IndexOf("=")) > 0)
						{
							nPort = Int32.Parse(line.Substring(n+1));
							bRet = true;
						}
						if (line.IndexOf("startdlg") >=0 && (n = line.IndexOf("=")) > 0)
						{
							sStartDlg = value.Substring(n+1).Trim();
							bRet = true;
						}
						if (line.IndexOf("args") >=0 && (n = line.IndexOf("=")) > 0)
						{
							sArgs = value.Substring(n+1).Trim();
							bRet = true;
						}
						if (line.IndexOf("logdir") >=0 && (n = line.IndexOf("=")) > 0)
						{
							m_sLogDir = value.Substring(n+1).Trim();
							bRet = true;
						}
						if (line.IndexOf("devtype") >=0 && (n = line.IndexOf("=")) > 0)
						{
							bSmallDevice = (line.Substring(n+1).Trim() == "1" || line.Substring(n+1).Trim() == "2");
							bPhoneDevice = false;
							if (line.Substring(n+1).Trim() == "2")
							{
								bPhoneDevice = true;
							}
							bRet = true;
						}

					} 
					file.Close();
				}
				catch(Exception)
				{
				}
			}

			return bRet;
		}


		/// <summary>
		/// Get parameters from registry
		/// </summary>
		/// <param name="sInetAddr">Server IP address</param>
		/// <param name="nPort">Server Port to connect to</param>
		/// <param name="sStartDlg">Dialog to start with</param>
		/// <param name="sArgs">Startup dialog arguments</param>
		/// <param name="bPhoneDevice">Terminal connects from mobile phone device</param>
		private void GetStartParamsReg(ref string sInetAddr, ref int nPort, ref string sStartDlg, ref string sArgs, ref bool bSmallDevice, ref bool bPhoneDevice)
		{
			object obj;

            string sd = HttpContext.Current.Request.ServerVariables["URL"];
			int nl = sd.LastIndexOf('/');
			if (nl <= 0)
				sd = "quararix";
			else
				sd = sd.Substring(0, nl + 1).Trim('/');

			// read parameters from registry
			Microsoft.Win32.RegistryKey key;
			m_sLogDir = "";
			sArgs = "";
			sStartDlg = "";
			key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\fenbezo\dotnet\" + sd);
			if (key == null)
			{
				// try another way: without dots, colons or slashes
				sd = HttpContext.Current.Server.MapPath(null);
				sd = sd.Replace(":", "");
				sd = sd.Replace("/", "");
				sd = sd.Replace("\\", "");
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\fenbezo\dotnet\" + sd);
			}
			if (key != null)
			{
				obj = key.GetValue("inetaddr"); 
				if (obj != null) sInetAddr = obj.ToString();
				obj = key.GetValue("port"); 
				if (obj != null) nPort = Int32.Parse(obj.ToString());
				obj = key.GetValue("start"); 
				if (obj != null) sStartDlg = obj.ToString();
				obj = key.GetValue("args"); 
				if (obj != null) sArgs = obj.ToString();
				obj = key.GetValue("logdir"); 
				if (obj != null) m_sLogDir = obj.ToString();
				obj = key.GetValue("devtype"); 
				if (obj != null)
				{
					bSmallDevice = obj.ToString() == "1";
					bPhoneDevice = false;
					if (obj.ToString() == "2")
					{
						bPhoneDevice = true;
					}
				}
			}
		}



        /// <summary>
		/// Add file to the list
		/// </summary>
		/// <param name="sFileName"></param>
		public void AddTempFile(string sFileName)
            {
                int n;
                bool bFound;
                int inx;
                string[] sNewFiles;
                bool bAdd = m_sTempFiles == null;
                if (bAdd)
                {
                    n = 1;
					m_sTempFiles = new string[1];
					m_sTempFiles[n-1] =  sFileName;
                }
                else
                {
                    bFound = false;
                    inx = 0;
                    while (inx < m_sTempFiles.Length && !bFound)
                    {
                        bFound = m_sTempFiles[inx].ToUpper() == sFileName.ToUpper();
                        inx++;
                    }
                    bAdd = !bFound;
                    if (bAdd)
                    {
                        n = m_sTempFiles.Length + 1;
                        sNewFiles = new string[n];
                        inx = 0;
                        while (inx < n - 1)
                        {
                            sNewFiles[inx] = m_sTempFiles[inx];
                            inx++;
                        }
                        sNewFiles[n-1] =  sFileName;
						m_sTempFiles = sNewFiles;
                    }
                }
            }
	
	
            /// <summary>
			/// Erase temporary files associated with the session
            /// </summary>
            public void EraseTempFiles()
            {
                int inx;
                bool b = m_sTempFiles != null;
                if (b)
                {
                    inx = 0;
                    while (inx < m_sTempFiles.Length)
                    {
                        try
                        {
                            System.IO.File.Delete(m_sTempFiles[inx]);
                        }
                        catch (Exception ex)
                        {
							Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString(String.Format("Erase failed: {0}", ex.ToString()));
                        }
                        inx++;
                    }
                }
			}


        /// <summary>
        /// If we have bmp, create gif name
        /// </summary>
        /// <param name="sImageName"></param>
        /// <returns></returns>
        private string BMP2GIF(string sImageName)
        {
            int n;
            string sImg = sImageName;
            if ((n = sImageName.ToLower().LastIndexOf(".bmp")) != -1)
            {
                sImg = sImageName.Substring(0, n) + ".gif";
            }
            return sImg;
        }


		/// <summary>
        /// Build image URL, prefixing the image folder when missing
        /// </summary>
        /// <param name="sImageName"></param>
        /// <returns></returns>
        public string MakeImageURL(string sImageName)
        {
            int n;
            bool b = false;
            sImageName = sImageName.Replace('\\', '/');
            if ((n = sImageName.IndexOf('/')) != -1)
            {
                b = sImageName.Substring(0, n).ToLower() == DEFAULT_IMAGEMAP.ToLower();
            }
            if (!(b || !(sImageName.Length > 0)))
                return BMP2GIF("image/" + sImageName);
            else 
                return BMP2GIF(sImageName);
        }




		////////////////////////////////////////////////
		//
		// G L O B A L   V A R I A B L E S 

		private string		m_sLogDir;
	
		// list of temporary files associated with the current session
		private string[]	m_sTempFiles=null;
		public bool m_bMSIE;
	}
}
