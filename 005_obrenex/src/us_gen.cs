/*
 * Builds a request packet from the current ASP.NET request, sends it over TCP to a back-end host,
 * and loads the reply into a dataset that pages read. Load must run before getData, because it
 * adds the SESSION table whose fenmero.STATUS column getData reads. Load also reads the settings,
 * copies reserved and sess.-prefixed parameters, handles a change of language, and copies the
 * query and form fields into uSend. A page then uses the section methods, each of which adds
 * packet parameters and a matching DataTable, and calls getData. replaceLangTag and formatVariable
 * help render the results, using the language table that loadLanguage stores in the session.
 */
#pragma warning disable 1591

namespace obrenex
{
    /** Reads headers from client and appends to packet
    * every client is sent to port 1024 by default.
    */
    using System;
    using System.Data;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Net;
    using System.Net.Sockets;
    using System.IO;
    using System.Collections;
    using System.Web;
    using System.Text;
    using System.Collections.Specialized;
    using Microsoft.Win32;

    /**
    *  udn-class for FENVODEX
    */
    public class us_gen
    {

        /// <summary>
        /// Back-end TCP port. getInitParameters replaces the 1024 default with the registry value
        /// "port" when that value is present and not empty.
        /// </summary>
        private int m_Port = 1024;
        /// <summary>
        /// Host that GenAttach connects to. The registry value "host" replaces this default
        /// whenever it is present.
        /// </summary>
        private string m_Host = "Fenbezo";
        /// <summary>
        /// Passed to GenAttach together with the port and host. It can be overridden by the
        /// registry value "engine".
        /// </summary>
        private int m_Engine = 1;
        private int m_nBufLen = 8193;
        /// <summary>
        /// The try count and try wait are handed unchanged to GenAttach. They are overridden by the
        /// registry values "trycount" and "trywait".
        /// </summary>
        private int m_iTryCount = 10;
        private int m_iTryWait = 100;
        /// <summary>
        /// Stays 0 until getInitParameters sets it from "sockettimeout" or from the 30000 default
        /// below. clientPacket runs later in Load, so a fenmero.TIMEOUT request parameter then
        /// overrides it.
        /// </summary>
        private int m_iSocketTimeout;
        private int m_iSocketTimeoutDefault = 30000;
        /// <summary>
        /// 0 sends packets unencrypted with a leading flag character 0. Any other value makes
        /// sendPacket use flag 2, which send and receive treat as "encrypted body". It comes from
        /// the registry value "crypt".
        /// </summary>
        private int m_iCrypt = 1;
        /// <summary>
        /// Static, so it is shared by every instance and by the static receive method.
        /// getInitParameters creates it only when a registry key is found.
        /// </summary>
        public static UniLog uLog;
        /// <summary>
        /// Default log level passed to UniLog, replaced by the registry value "loglevel".
        /// </summary>
        private string m_sLoglevel = "X";

        private int m_iLogging;
        private string m_sLogDir;
        private string m_sLogFileName;
        private bool m_bSSL, m_bPageInError;
        private string m_sDefaultLang;
        private string m_sDtHost;
        /// <summary>
        /// These static paths are shared by every instance in the process. getInitParameters sets
        /// them from "layoutdir" and "imgdir", or from fixed defaults.
        /// </summary>
        public static string m_sTmpLayoutPath;
        public static string m_sTmpImgPath;
        public static string m_sTmpImgDir;

        protected TextBox errorpage;
        public static string m_fileSep = ".";
        /// <summary>
        /// Collects every outgoing parameter added by the methods below. sendPacket turns it into
        /// the packet body with BufToString.
        /// </summary>
        public UniSend uSend = new UniSend();
        /// <summary>
        /// Holds one DataTable per section or record added below. receivePacket hands the reply
        /// text to it, and getData reads the resulting DataSet from it.
        /// </summary>
        public UniDataset uDataset = new UniDataset();
        /// <summary>
        /// "0" makes loadLanguage fetch language files over HTTP. Any other value is used as a
        /// local directory prefix. The field is static and set from the registry value "homedir".
        /// </summary>
        private static string m_sHomedir = "0";
        /// <summary>
        /// Registry "root" plus a trailing backslash, or empty. It is static and is also copied
        /// into Session["ROOT"] once per session.
        /// </summary>
        public static string m_sRoot = "";
        private bool bAjax;
        private FenbezoData Client;
        /// <summary>
        /// Session keys this page maintains itself. clientPacket refuses to let a "sess." request
        /// parameter overwrite any of them.
        /// </summary>
        private static readonly string[] m_sOwnSessionKeys = { "ROOT", "ID", "HOST", "UA", "OS", "BROWSER", "LANG", "HLANG",
                                                               "DYNCNT_COUNT", "DYNCNT_SECT", "SE.FENBEZO.LISTENER" };


        public us_gen()
        {

        }

        /** Loads the client data into the packet, handles a change of language
        * and checks the login state.
        */
        public string Load()
        {
            // Must come first in Load. It creates uLog and sets m_bSSL, m_sHomedir, m_sRoot and
            // m_sDefaultLang, which the language handling below depends on.
            getInitParameters();
            setUserInfo(HttpContext.Current.Request, HttpContext.Current.Response);
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.AppendHeader("P3P", "CP=\"CAO PSA OUR\"");
            // Code page 1252 is single-byte. This matches the encoding used for the request body,
            // the packet and the language files.
            HttpContext.Current.Response.ContentEncoding = Encoding.GetEncoding(1252);
            // The reply is expected to fill this table. getData reads fenmero.STATUS from its
            // first row, and addFieldValues adds columns and row 0 to it.
            DataTable sessionTable = new DataTable("SESSION");
            uDataset.addTable(sessionTable);
            sessionTable.Columns.Add("fenmero.SESSION");
            sessionTable.Columns.Add("fenmero.DATE");
            sessionTable.Columns.Add("fenmero.TIME");
            sessionTable.Columns.Add("fenmero.HttpContext.CurrentALT");
            sessionTable.Columns.Add("fenmero.STATUS");
            sessionTable.Columns.Add("fenmero.END");

            // Runs before buildPacket. It copies the reserved fenmero.HttpContext.Current* keys
            // and sess.-values and may change the socket timeout, so those settings are in place
            // before the general form fields are added.
            clientPacket();
            uSend.addPar("fenmero.SESSION", HttpContext.Current.Session.SessionID);
            uSend.addPar("fenmero.DATE", System.DateTime.Now.ToString("yyyy-MM-dd"));
            uSend.addPar("fenmero.TIME", System.DateTime.Now.ToString("HH:mm:ss:SSS"));
            // check if new language is selected (i.e. check language-tag)
            String sLang;
            // Request.Params covers query string, form, cookies and server variables, so the
            // language can arrive by any of them.
            sLang = HttpContext.Current.Request.Params.Get("fenmero.LANGUAGE");
            if ((sLang != null) && !sLang.Equals("")) {
                sLang = sLang.ToLower();
                // Only a language that differs from the one stored in the session triggers a
                // reload. string.Equals(object) compares the contents when the session value is a
                // string.
                if ( (HttpContext.Current.Session["LANG"] == null)
                        || !(sLang.Equals(HttpContext.Current.Session["LANG"])) ) {
                    // For any language other than "sv", the file for that language is loaded. On
                    // failure (null), the session and cookie stay unchanged, so the previous
                    // language remains active.
                    if (!sLang.Equals("sv")) {
                        Hashtable hLang;
                        hLang = loadLanguage(
                                   sLang, HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"] + ":"
                                   + HttpContext.Current.Request.ServerVariables["SERVER_PORT"] + "/udn_fenvodex",
                                   m_sHomedir, m_sRoot);
                        if (hLang != null) {
                            HttpContext.Current.Session["hLang"] = hLang;
                            HttpContext.Current.Session["LANG"] = sLang;
                            // The cookie keeps the chosen language on the client for 365 days.
                            HttpCookie cookie = new HttpCookie("PyElineLang", sLang);
                            cookie.Expires = System.DateTime.Now.AddDays(365);
                            HttpContext.Current.Response.SetCookie(cookie);
                        }
                    } else {
                        // Choosing "sv" loads the table of the configured default language but
                        // records "sv" as LANG. Example: with defaultlang "en", a request for sv
                        // stores the "en" table while LANG and the cookie say "sv".
                        sLang = m_sDefaultLang;
                        Hashtable hLang;
                        hLang = loadLanguage(
                                   sLang, HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"] + ":"
                                   + HttpContext.Current.Request.ServerVariables["SERVER_PORT"] + "/udn_fenvodex",
                                   m_sHomedir, m_sRoot);
                        if (hLang != null) {
                            HttpContext.Current.Session["hLang"] = hLang;
                        } else {
                            HttpContext.Current.Session.Remove("hlang");
                        }
                        HttpContext.Current.Session["LANG"] = "sv";
                        HttpCookie cookie = new HttpCookie("PyElineLang", "sv");
                        cookie.Expires = System.DateTime.Now.AddDays(365);
                        HttpContext.Current.Response.SetCookie(cookie);
                    }
                }
                // Added whenever a non-empty language parameter arrived, even if it matched the
                // language already in the session.
                uSend.addPar("newLang", "1");
            }
            //     CHECK IF LOGGEDON
            if (!bLoggedIn()) {
                return "802";
            }
            //    BUILD PACKET CONTAINING ALL STUFF ADDED BY FORM-FIELDS
            if (buildPacket()) {
                return "0";
            } else {
                return "904";
            }
        }

        // -------------------------------------------------------------
        // Create and fill in content for packet.
        // -------------------------------------------------------------
        protected bool buildPacket()
        {
            int i = 0;
            String[] arr = null;
            // Optional comma-separated list of base names whose "name(n)" fields are passed under
            // their full indexed key instead of being folded into one base name.
            String multivalue = HttpContext.Current.Request["multivalue"];
            if (multivalue != null) {
                char sep = Convert.ToChar(",");
                // Split always yields at least one element, so the loop below runs at least once
                // whenever a list exists.
                arr = multivalue.Split(sep);
            }
            int cnt = 0;
            int cnt2 = 0;
            try {
                HttpContext.Current.Request.ContentEncoding = System.Text.Encoding.GetEncoding(1252);
                NameValueCollection qform = new NameValueCollection();
                // Query fields are merged first, then form fields, so indexes in qform list query
                // keys before form keys. NameValueCollection.Add joins values of a repeated key,
                // so "a=1" in the query and "a=2" in the form give one entry "a" with value "1,2".
                while (HttpContext.Current.Request.QueryString.Count > cnt2) {
                    // Entries with an empty or null key, such as a bare value without a name, are
                    // skipped.
                    if (!((HttpContext.Current.Request.QueryString.GetKey(cnt2) == "")
                    || (HttpContext.Current.Request.QueryString.GetKey(cnt2) == null))) {
                        qform.Add(HttpContext.Current.Request.QueryString.GetKey(cnt2),
                    HttpContext.Current.Request.QueryString.Get(cnt2));
                    }
                    cnt2++;
                }
                while (HttpContext.Current.Request.Form.Count > cnt) {
                    if (!((HttpContext.Current.Request.Form.GetKey(cnt) == "")
                    || (HttpContext.Current.Request.Form.GetKey(cnt) == null))) {
                        qform.Add(HttpContext.Current.Request.Form.GetKey(cnt),
                    HttpContext.Current.Request.Form.Get(cnt));
                    }
                    cnt++;
                }
                for (; qform.Count > i; i++) {
                    String sKey = qform.GetKey(i);
                    HttpContext.Current.Request.ContentEncoding = System.Text.Encoding.GetEncoding(1252);
                    String sValue = qform.Get(i);

                    // "passthru" is sent as fenmero.ACCESS=passthru.
                    if (sKey.Equals("passthru")) {
                        uSend.addPar("fenmero.ACCESS", "passthru");   // GET passthru, didn't fit elsewhere.             
                    }
                    else if (sKey.ToLower().StartsWith("dynacount") && sValue != null && !sValue.Equals("")) {
                        if (sValue.Equals("off")) {
                            HttpContext.Current.Session.Remove("dyncnt_count");
                            HttpContext.Current.Session.Remove("dyncnt_sect");
                        } else {
                            try {
                                // The section name is the text after the first underscore.
                                // "dynacount_LIST" gives "LIST". With no underscore, IndexOf
                                // returns -1, so the whole key is used.
                                String sectname = sKey.Substring(sKey.IndexOf("_") + 1);
                                HttpContext.Current.Session["dyncnt_count"] = sValue;
                                HttpContext.Current.Session["dyncnt_sect"] = sectname;
                            }
                            catch (Exception) {
                                HttpContext.Current.Session.Remove("dyncnt_count");
                                HttpContext.Current.Session.Remove("dyncnt_sect");
                            }
                        }
                    }
                    else if (sKey.Equals("login_NAME")) {
                        //Form-login: ignore, already done
                    }
                    else if (sKey.Equals("login_PASSWORD")) {
                        //Form-login: ignore, already done
                    }

                    // This check is separate from the if-chain above, so every key, including
                    // passthru, dynacount and login keys, also reaches it. Only the reserved
                    // fenmero.HttpContext.Current* keys, which clientPacket already sent, are left
                    // out.
                    if (!sKey.StartsWith("fenmero.HttpContext.Current(") && !sKey.Equals("fenmero.HttpContext.Current")
                    && !sKey.Equals("fenmero.HttpContext.CurrentX")) {
                        // For "NAME(3)", the base name is "NAME". If the base name is in the
                        // multivalue list, the full key is sent with addPar, so "ITEM(1)" and
                        // "ITEM(2)" stay separate. Otherwise, or without a list, only the base
                        // name goes through addParNoDupl.
                        if (sKey.IndexOf("(") >= 0) {
                            if (arr != null) {
                                for (int j = 0; j < arr.Length; j++) {
                                    if (arr[j].Equals(sKey.Substring(0, sKey.IndexOf("(")))) {
                                        uSend.addPar(sKey, sValue);
                                        break;
                                    } else if (j == arr.Length - 1) {
                                        uSend.addParNoDupl(sKey.Substring(0, sKey.IndexOf("(")), sValue);
                                    }
                                }
                            } else {
                                uSend.addParNoDupl(sKey.Substring(0, sKey.IndexOf("(")), sValue);
                            }
                        } else {
                            uSend.addParNoDupl(sKey, sValue);
                        }
                    }
                }
            }
            catch (Exception e) {
                uLog.Log("X", "ERROR 2:" + e.Message);
                return false;
            }
            return true;
        }


        // -------------------------------------------------------------
        // Add content from querystring to packet.
        // -------------------------------------------------------------
        protected void addQueryString()
        {
            // Sends each query pair as one "key=value" string, with passthru rewritten to
            // fenmero.ACCESS=passthru. Keys are used as they are, with no filtering of empty keys.
            for (int i = 0; HttpContext.Current.Request.QueryString.Count > i; i++) {
                String k = HttpContext.Current.Request.QueryString.GetKey(i);
                String v = HttpContext.Current.Request.QueryString.Get(i);
                if (k == "passthru") {              // GET: passthru 
                    k = "fenmero.ACCESS";
                    v = "passthru";
                }
                uSend.addNameValue(k + "=" + v);
            }
        }

        /// <summary>
        /// Takes "name=value" entries separated by commas. Each entry is sent as "name=value" and
        /// also stored as a column and value in row 0 of the SESSION table that Load adds. Values
        /// cannot contain commas, since those split entries.
        /// </summary>
        public void addFieldValues(String sFields)
        {
            String setValue = "", setName = "";
            char sep = Convert.ToChar(",");
            String[] str = sFields.Split(sep);
            DataTable dt = uDataset.getTable("SESSION");
            bool newSessionRow = false;
            DataRow drow;
            // A first call creates row 0. Later calls write into the existing row.
            if (dt.Rows.Count == 0) {
                drow = dt.NewRow();
                newSessionRow = true;
            } else
                drow = dt.Rows[0];
            for (int i = 0; str.Length > i; i++) {
                if (str[i].IndexOf("=") > -1) {
                    setName = str[i].Substring(0, (str[i].IndexOf("=")));
                    // The value is everything after the first '='. "A=1,B,C=x=y" gives A="1", B=""
                    // and C="x=y".
                    setValue = str[i].Substring(str[i].IndexOf("=") + 1, str[i].Length - 1 - str[i].IndexOf("="));
                } else {
                    setName = str[i];
                    setValue = "";
                }
                if (setName == "passthru") {
                    setName = "fenmero.ACCESS";    // the other pyramid system-variables ...
                    setValue = "passthru";
                }
                // Columns.Add throws DuplicateNameException when the name is already a column of
                // SESSION, so each name may be added only once.
                dt.Columns.Add(setName);
                drow[setName] = setValue;
                uSend.addNameValue(setName + "=" + setValue);
            }
            // A new row is added only after all columns exist, so every value was set on the row
            // beforehand.
            if (newSessionRow)
                dt.Rows.Add(drow);
        }

        // ---------------------------------------------------------
        // Section creation
        // a packetfilling function, takes the preferred packetcontent as input 
        // ---------------------------------------------------------
        public void createSection(String sName, String sCommand, String sDatabase,
                                  String sIndex, String sKey, int iCount)
        {
            // Starts a section in the packet with the fixed parameter order SECTION, COMMAND,
            // DATABASE, INDEX, BETA, KEY, COUNT. It adds a DataTable named after the section, with
            // columns fenmero.COUNT and $SELKEY, for the reply. An empty key is sent as an empty
            // value. The section is closed with endSection.
            uSend.addPar("fenmero.SECTION", sName);
            uSend.addPar("fenmero.COMMAND", sCommand);
            uSend.addPar("fenmero.DATABASE", sDatabase);
            uSend.addPar("fenmero.INDEX", sIndex);
            uSend.addPar("fenmero.BETA", "null");
            if (sKey != "") {
                uSend.addPar("fenmero.KEY", sKey);
            } else {
                uSend.addPar("fenmero.KEY", "");
            }
            uSend.addPar("fenmero.COUNT", Convert.ToString(iCount));
            DataTable sectionTable = new DataTable(sName);
            uDataset.addTable(sectionTable);
            sectionTable.Columns.Add("fenmero.COUNT");
            sectionTable.Columns.Add("$SELKEY");
        }

        // ---------------------------------------------------------
        // Record section creation
        // a packetfilling function, takes the preferred packetcontent as input 
        // ---------------------------------------------------------
        public void createRecordSection(String sName, String sCommand, String sDatabase,
                                        String sIndex, String sKey, int iCount)
        {
            // Same packet header as createSection, but the table for the section starts with no
            // columns. Record fields are added with addRecordInRecordSection.
            uSend.addPar("fenmero.SECTION", sName);
            uSend.addPar("fenmero.COMMAND", sCommand);
            uSend.addPar("fenmero.DATABASE", sDatabase);
            uSend.addPar("fenmero.INDEX", sIndex);
            uSend.addPar("fenmero.BETA", "null");
            if (sKey != "") {
                uSend.addPar("fenmero.KEY", sKey);
            } else {
                uSend.addPar("fenmero.KEY", "");
            }
            uSend.addPar("fenmero.COUNT", Convert.ToString(iCount));
            DataTable sectionTable = new DataTable(sName);
            uDataset.addTable(sectionTable);
        }

        // ---------------------------------------------------------
        // sValues is a String with values separated by commas
        // ---------------------------------------------------------
        public void addFieldsInSection(String sSectionName, String sValues)
        {
            // Each trimmed name is sent as a fenmero.RETFIELD and added as a column to the
            // section's table. "A, B" sends RETFIELD A, then RETFIELD B. A name already present in
            // the table makes Columns.Add throw.
            char sep = Convert.ToChar(",");
            String[] str = sValues.Split(sep);
            DataTable dt = uDataset.getTable(sSectionName);
            for (int i = 0; str.Length > i; i++) {
                uSend.addPar("fenmero.RETFIELD", str[i].Trim());
                dt.Columns.Add(str[i].Trim());
            }
        }
        // ---------------------------------------------------------
        // sValues is a String with values separated by commas
        // ---------------------------------------------------------
        public void addRecordInSection(String sSectionName, String sRecordname, String sValues)
        {
            // Wraps a record between RECORD=1 and RECORDEND=1. The record name goes first as
            // "$name", then the trimmed field names, then "$RECSTOP". The columns go into a new
            // DataTable named after the record.
            char sep = Convert.ToChar(",");
            String[] str = sValues.Split(sep);
            uSend.addPar("fenmero.RECORD", "1");
            uSend.addPar("fenmero.RETFIELD", "$" + sRecordname);
            DataTable dt = new DataTable(sRecordname);
            uDataset.addTable(dt);
            for (int i = 0; str.Length > i; i++) {
                uSend.addPar("fenmero.RETFIELD", str[i].Trim());
                dt.Columns.Add(str[i].Trim());
            }
            uSend.addPar("fenmero.RETFIELD", "$RECSTOP");
            uSend.addPar("fenmero.RECORDEND", "1");
        }

        /// <summary>
        /// Like addRecordInSection, but the columns are added to the existing section table and no
        /// "$RECSTOP" field is sent.
        /// </summary>
        public void addRecordInRecordSection(String sSectionName, String sRecordname, String sValues)
        {
            char sep = Convert.ToChar(",");
            String[] str = sValues.Split(sep);
            uSend.addPar("fenmero.RECORD", "1");
            uSend.addPar("fenmero.RETFIELD", "$" + sRecordname);
            DataTable dt = uDataset.getTable(sSectionName);
            for (int i = 0; str.Length > i; i++) {
                uSend.addPar("fenmero.RETFIELD", str[i].Trim());
                dt.Columns.Add(str[i].Trim());
            }
            uSend.addPar("fenmero.RECORDEND", "1");
        }

        // ---------------------------------------------------------
        // Mark section end
        // ---------------------------------------------------------
        public void endSection(String sSection)
        {
            // Closes the section opened by createSection or createRecordSection by sending its
            // trimmed name.
            uSend.addPar("fenmero.SECTIONEND", sSection.Trim());
        }

        // -------------------------------------------------------------
        // Attach, send packet, receive packet and detach
        // If ok then insert returned data to section-table in dataset
        // -------------------------------------------------------------
        // Changed get data to int, to return error-code if no data
        public int getData()
        {
            // Added as the last parameter, so all sections must be complete before getData is
            // called.
            uSend.addPar("rwts.END", "");
            // GenAttach receives the port, host, engine, retry settings and socket timeout
            // resolved in getInitParameters and clientPacket.
            GenAttach myGenAttach = new GenAttach(m_Port, m_Host, m_Engine, m_iTryCount, m_iTryWait, m_iSocketTimeout);
            // attach to port
            if (!myGenAttach.attachToHost()) {
                // Code 9 is returned without reading the dataset when no connection could be made.
                return 9;      // Timeout
            } else {
                // send packet
                if (sendPacket(myGenAttach.m_Socket, myGenAttach.m_OutStream, 1)) {
                // Create reply object
                    FenbezoReply uniReply = new FenbezoReply(HttpContext.Current.Session.SessionID, m_bSSL);
                // receive packetreply
                    receivePacket(myGenAttach.m_InStream, uniReply, true);
                } // end if client connected ok

                // Runs after every successful attach, whether or not sending or receiving worked.
                myGenAttach.disconnectHost();
            }
            ds = uDataset.getDataset();
            // The status comes from row 0 of SESSION as filled from the reply. "0" maps to 0, and
            // any other value is converted to int and returned as the error code.
            if (ds.Tables["SESSION"].Rows[0]["fenmero.STATUS"].ToString().Equals("0")) {
                return 0;
            } else {
                return Convert.ToInt32(ds.Tables["SESSION"].Rows[0]["fenmero.STATUS"]);
            }
        }

        public System.Data.DataSet ds;

        // -------------------------------------------------------------
        // receive packet
        // -------------------------------------------------------------
        protected bool receivePacket(NetworkStream InStream, FenbezoReply Reply, bool bLogin)
        {
            // "ERROR" (no data read) marks the reply as failed but returns true. "FALSE" (an
            // exception while reading) marks it failed and returns false. Any other text is handed
            // to the dataset.
            String incoming;
            incoming = receive(InStream, bLogin);
            if ("ERROR".Equals(incoming)) {
            // Error receiving packet
                Reply.setPacketERROR();
                return true;
            } else if ("FALSE".Equals(incoming)) {
            // Unable to read packet
                Reply.setPacketERROR();
                return false;
            } else {
                uDataset.setPacket2(incoming);
            }
            return true;
        }

        // -------------------------------------------------------------
        // ReceiveData
        // -------------------------------------------------------------
        protected static String receive(NetworkStream InStream, bool bLogin)
        {
            // Reads one framed reply. The first character is a flag (2 means encrypted), and
            // characters 1 to 7 hold the total length including this 8-character header. The body
            // is returned after the header is removed and, if needed, decrypted. "ERROR" means
            // zero bytes were read and "FALSE" means an exception occurred.
            int endmes = 0;
            char firstByte;
            String incoming;
            String chunk;
            int lengthINT;
            UniCrypt uc = new UniCrypt();
            bool foundEND = false;
            int iBytesread = 0;
            try {
                BufferedStream iStream = new BufferedStream(InStream);
                try {
                    // One read takes up to 8193 bytes, so longer replies arrive over several
                    // reads.
                    byte[] data = new byte[8193];
                    int bytesRead = iStream.Read(data, 0, 8193);
                    Encoding enc = System.Text.Encoding.GetEncoding(1252);
                    if (bytesRead != 0) {      // Check packetlength for orders greater than allocated buffer,
                        // The whole buffer is decoded, so unused bytes after bytesRead become NUL
                        // characters.
                        chunk = enc.GetString(data);
                        // No NUL means the buffer was filled completely. Otherwise the text is cut
                        // at bytesRead so the trailing NULs are dropped.
                        endmes = chunk.IndexOf("\0", 0);
                        firstByte = chunk[0];
                        // int.Parse throws on a non-numeric header, and the outer handler turns
                        // that into "FALSE".
                        lengthINT = int.Parse(chunk.Substring(1, 7));
                        if (endmes < 0) {
                            chunk = chunk.Substring(8);
                        } else {
                            chunk = chunk.Substring(8, bytesRead - 8);
                        }
                        incoming = chunk;
                        iBytesread = bytesRead - 8;
                        // Ready to recieve packet content?
                        if (bytesRead == lengthINT) {
                            foundEND = true;
                        } else {
                        // Invoke receving until received all data
                            //  while receiving till complete..
                            while (!foundEND) {
                                data = new byte[8193];
                                bytesRead = iStream.Read(data, 0, 8193);
                                if (bytesRead > 0) {
                                    chunk = enc.GetString(data);
                                    chunk = chunk.Substring(0, bytesRead);
                                    incoming = incoming + chunk;
                                    iBytesread = iBytesread + bytesRead;
                                    if (iBytesread == lengthINT - 8) {
                                        foundEND = true;
                                    }
                                } else {
                                    // A read of zero bytes before the expected length is reached
                                    // ends the reply as "ERROR".
                                    return "ERROR";
                                }

                            } // End foundEND-loop
                        } // End !foundEND
                    } else {
                        return "ERROR";
                    }
                    // Decryption applies only when the sender set flag 2. The header itself is
                    // never encrypted.
                    if (firstByte == 2) {
                        incoming = uc.decrypt("CRYPT_KEY_PLACEHOLDER", incoming);
                    }
                }
                catch (IOException e) {
                    uLog.Log("X", "receive: IOException " + e.Message);
                    return "FALSE";
                }
                uLog.Log("D", "******Reply  " + HttpContext.Current.Request.Params.Get("SCRIPT_NAME").ToString() + " **************************************************");
                // Character code 1 is shown as a line break only in the logged copy. The returned
                // text keeps it.
                String s2 = incoming.Replace("\x1", "\r\n");
                udn_fenvodex.uLog.Log("D", s2);
                return incoming;
            }
            catch (Exception e) {
                // Any other exception, such as a bad length header, is logged and reported as
                // "FALSE".
                uLog.Log("X", "receivePacket error");
                uLog.Log("X", "receive: Exception " + e.Message);
                return "FALSE";
            }
        }

        /// <summary>
        /// Takes the packet text from uSend only when a socket exists, picks flag 0 or 2 from
        /// m_iCrypt, and hands the text to send. It returns false when there is no socket or no
        /// text.
        /// </summary>
        protected bool sendPacket(TcpClient sSocket, NetworkStream OutStream, int type)
        {
            String outgoing = null;
            char firstbyte;
            if (sSocket != null)
                outgoing = uSend.BufToString("1");
            if (outgoing == null)
                return false;

            // m_iCrypt 0 sends plain text. Every other value selects the encrypted flag 2.
            if (m_iCrypt == 0) {
                firstbyte = '\0';
            } else {
                firstbyte = '\u0002';
            }
            return send(OutStream, outgoing, firstbyte);
        }

        /// <summary>
        /// Prefixes the body with the flag character and a seven-digit total length that counts the
        /// 8-character header. The body is encrypted first for flag 2. The packet is written as
        /// code page 1252, and false is returned on any failure.
        /// </summary>
        protected bool send(NetworkStream OutStream, String outgoing, char firstByte)
        {
            try {
                // For a body of 120 characters, hdr is "000000128" and its last seven characters
                // are "0000128", so the packet starts with flag, "0000128", body.
                String hdr = "000000" + Convert.ToString(outgoing.Length + 8);
                String len = hdr.Substring(hdr.Length - 7);
                if (firstByte == 2) {
                    /**************** Encode the string before we send it ************************* */
                    UniCrypt uc = new UniCrypt();
                    // The length in the header is taken from the unencrypted body.
                    outgoing = firstByte + len + uc.encrypt("CRYPT_KEY_PLACEHOLDER", outgoing);
                } else {
                    outgoing = firstByte + len + outgoing;
                }
                /* Log packet before processing to list/display */
                uLog.Log("D", "***********Send  " + HttpContext.Current.Request.Params.Get("SCRIPT_NAME").ToString() + " ***********************************************");
                // Carriage returns are expanded only in the logged copy, not in what is written.
                String s2 = outgoing.Replace("\r", "\r\n");
                udn_fenvodex.uLog.Log("D", s2);
                /* Write packet to socket */
                try {
                    // Code page 1252 maps each character to one byte, so outgoing.Length equals
                    // the byte count written.
                    OutStream.Write(Encoding.GetEncoding(1252).GetBytes(outgoing), 0, outgoing.Length);
                    OutStream.Flush();
                }
                catch (IOException e) {
                    uLog.Log("X", "Cryptation-no");
                    uLog.Log("X", "Server no longer responding (in send), shutting down " + e.Message);
                    return false;
                }
                return true;
            }
            catch (Exception e) {
                uLog.Log("X", "Server no longer responding (in send), shutting down " + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Scans Request.Params. It stores sess.-values in the session, sets the socket timeout,
        /// and sends the reserved fenmero.HttpContext.Current* keys and a forced use_dynacount=1.
        /// Other keys are left to buildPacket.
        /// </summary>
        protected bool clientPacket() 
        {
            int i = 0;
            NameValueCollection collection = HttpContext.Current.Request.Params;  // Retrieve data from client
            while (collection.Count > i) {
                String sKey = collection.GetKey(i);
                String sValue = collection.Get(i);
                if (sKey != null) {
                    // The prefix test ignores case, and the rest of the key is uppercased.
                    // "sess.user=x" sets Session["USER"], while "sess.lang" is ignored because
                    // LANG is one of the page's own keys.
                    if (sKey.ToLower().StartsWith("sess.")) {                                  // save sess.-tags in session
                        String sreplace = sKey.Substring(sKey.IndexOf(".") + 1).ToUpper();     //       and remove "sess."
                        if (Array.IndexOf(m_sOwnSessionKeys, sreplace) < 0)                    //       not the page's own entries
                            HttpContext.Current.Session[sreplace] = sValue;
                    } else if (sKey.StartsWith("fenmero.TIMEOUT")) {
                        // int.Parse throws on a non-numeric value. Nothing here catches that, so
                        // the exception leaves Load.
                        m_iSocketTimeout = int.Parse(sValue);
                    } else if (sKey.StartsWith("fenmero.HttpContext.Current(") || sKey.Equals("fenmero.HttpContext.Current")
                    || sKey.Equals("fenmero.HttpContext.CurrentX") ) {
                        // "fenmero.HttpContext.Current(2)" is sent under
                        // "fenmero.HttpContext.Current", so indexed variants share one name.
                        if (sKey.IndexOf("(") >= 0) {
                            uSend.addPar(sKey.Substring(0, sKey.IndexOf("(")), sValue);
                        } else {
                            uSend.addPar(sKey, sValue);
                        }
                    } else if (sKey.Equals("use_dynacount") && sValue.Equals("1")) {    // allow dynacount forced in UD-commands
                        uSend.addPar(sKey, sValue);
                    }
                }
                i++;
            }
            // Returns true in every case. Load ignores the result.
            return true;
        }

        /// <summary>
        /// Classifies the User-Agent header into session values UA, OS and BROWSER. The req and
        /// resp arguments are not used, and the current context is read directly.
        /// </summary>
        protected void setUserInfo(HttpRequest req, HttpResponse resp) 
        {
            String ua = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];   // read first UserAgent
            HttpContext.Current.Session["UA"] = ua;
            // Any agent without "Windows" is classed as MAC.
            if (ua.IndexOf("Windows") != -1) {
                HttpContext.Current.Session["OS"] = BROWSERTag.WIN;
            } else {
                HttpContext.Current.Session["OS"] = BROWSERTag.MAC;
            }
            // MSIE is tested before "Mozilla/4", because Internet Explorer agents also contain
            // "Mozilla/4.0".
            if (ua.IndexOf("MSIE") != -1) {                  // IE
                if (ua.IndexOf("MSIE 4") != -1) {
                    HttpContext.Current.Session["BROWSER"] = BROWSERTag.IE45;
                } else {
                    HttpContext.Current.Session["BROWSER"] = BROWSERTag.IEOK;
                }
            } else if (ua.IndexOf("Mozilla/4") != -1) {
                HttpContext.Current.Session["BROWSER"] = BROWSERTag.N4;     //    NS
            } else {
                HttpContext.Current.Session["BROWSER"] = BROWSERTag.NOK;
            }
        }

        /// <summary>
        /// Resolves a registry key for this application and loads the connection, logging, path and
        /// language settings from it. It then creates uLog and sets session defaults. If no key is
        /// found, only the three log defaults below are set.
        /// </summary>
        protected void getInitParameters() 
        {
            object reg;

            string env = HttpContext.Current.Request.ServerVariables["URL"];
            // The key name is the URL's directory without outer slashes. "/app/page.aspx" gives
            // "app", "/a/b/p.aspx" gives "a/b", and "/page.aspx" (slash at index 0) falls back to
            // "e-line".
            int lastSlashPos = env.LastIndexOf('/');
            if (lastSlashPos <= 0) {
                env = "e-line";
            } else {
                env = env.Substring(0, lastSlashPos+1).Trim('/');
            }

            RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\fenbezo\\dotnet\\" + env);
            // Fallback key made from the physical path with ':', '/' and '\' removed.
            // "C:\inetpub\app" becomes "Cinetpubapp".
            if (regkey == null) {
                env = HttpContext.Current.Server.MapPath(null);
                env = env.Replace(":", "");
                env = env.Replace("/", "");
                env = env.Replace("\\", "");
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\fenbezo\\dotnet\\" + env);
            }

            // Log defaults set before the lookup. They apply only as starting values for the
            // UniLog created below.
            m_iLogging = 1;
            m_sLogDir = "C:\\tmp";
            m_sLogFileName = "ny_udn_fenvodex.log";

            if (regkey != null) {
                reg = regkey.GetValue("port");
                if (reg != null && !reg.Equals("")) {
                    m_Port = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("logdir");
                if (reg != null) {
                    m_sLogDir = reg.ToString();
                }
                reg = regkey.GetValue("host");
                if (reg != null) {
                    m_Host = reg.ToString();
                }
                reg = regkey.GetValue("ssl");
                if (reg != null) {
                    // Only the exact string "1" turns SSL on. Any other value, or no value, turns
                    // it off.
                    if (reg.ToString() == "1" && !reg.Equals("")) {
                        m_bSSL = true;
                    } else {
                        m_bSSL = false;
                    }
                } else {
                    m_bSSL = false;
                }
                reg = regkey.GetValue("engine");
                if (reg != null && !reg.Equals("")) {
                    m_Engine = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("trycount");
                if (reg != null && !reg.Equals("")) {
                    m_iTryCount = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("trywait");
                if (reg != null && !reg.Equals("")) {
                    m_iTryWait = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("sockettimeout");
                if (reg != null && !reg.Equals("")) {
                    // A missing or empty value falls back to 30000.
                    m_iSocketTimeout = Convert.ToInt32(reg);
                } else {
                    m_iSocketTimeout = m_iSocketTimeoutDefault;
                }
                reg = regkey.GetValue("buffersize");
                if (reg != null && !reg.Equals("")) {
                    m_nBufLen = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("crypt");
                if (reg != null && !reg.Equals("")) {
                    m_iCrypt = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("logging");
                if (reg != null && !reg.Equals("")) {
                    m_iLogging = Convert.ToInt32(reg);
                }
                reg = regkey.GetValue("logfilename");
                if (reg != null) {
                    m_sLogFileName = reg.ToString();
                }
                reg = regkey.GetValue("loglevel");
                if (reg != null) {
                    m_sLoglevel = reg.ToString();
                }
                reg = regkey.GetValue("homedir");
                if (reg != null) {
                    m_sHomedir = reg.ToString();
                }
                reg = regkey.GetValue("root");
                if (reg != null) {
                    // The trailing backslash lets loadLanguage append file names directly, as in
                    // root "web" plus "hk_l_en.usp" giving "web\hk_l_en.usp".
                    m_sRoot = reg.ToString() + "\\";
                } else {
                    m_sRoot = "";
                }
                reg = regkey.GetValue("layoutdir");
                if (reg != null) {
                    m_sTmpLayoutPath = reg.ToString();
                } else {
                    m_sTmpLayoutPath = "layout_tmp";
                }
                reg = regkey.GetValue("imgdir");
                if (reg != null) {
                    m_sTmpImgPath = reg.ToString();
                } else {
                    m_sTmpImgPath = "imagestmp";
                }
                reg = regkey.GetValue("defaultlang");
                if (reg != null) {
                    m_sDefaultLang = reg.ToString();
                } else {
                    m_sDefaultLang = "sv";
                }
                reg = regkey.GetValue("pageinerror");
                if (reg != null) {
                    // Both "true" and "1" count as enabled.
                    if (reg.ToString() == "true" || reg.ToString() == "1") {
                        m_bPageInError = true;
                    } else {
                        m_bPageInError = false;
                    }
                } else {
                    m_bPageInError = false;
                }
                reg = regkey.GetValue("dthost");
                m_sDtHost = ( (reg != null) ? reg.ToString() : "203.0.113.10" );

                // The log is created only after logdir, logfilename, logging and loglevel have
                // been read, so it uses the configured values.
                uLog = new UniLog(m_sLogDir, m_sLogFileName, m_iLogging, m_sLoglevel);
                uLog.Open();

                // Each session value is set only when absent, so the first request of a session
                // fixes ROOT, ID and HOST.
                if (HttpContext.Current.Session["ROOT"] == null) {
                    HttpContext.Current.Session["ROOT"] = m_sRoot;
                }
                if (HttpContext.Current.Session["ID"] == null) {
                    HttpContext.Current.Session["ID"] = HttpContext.Current.Session.SessionID;
                }
                if (HttpContext.Current.Session["HOST"] == null) {
                    // The scheme follows the registry SSL flag, not the actual request, and the
                    // host comes from the request's Host header.
                    if (m_bSSL) {
                        HttpContext.Current.Session["HOST"] =
                        "https://" + HttpContext.Current.Request.Headers.Get("Host") + "/udn_fenvodex";
                    } else {
                        HttpContext.Current.Session["HOST"] =
                        "http://" + HttpContext.Current.Request.Headers.Get("Host") + "/udn_fenvodex";
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same key lookup as getInitParameters but only lists the values. Each present
        /// value is appended as an HTML fragment "&lt;br&gt;&lt;br&gt;&lt;b&gt;name:&lt;/b&gt;
        /// value". An empty builder means no key was found.
        /// </summary>
        public StringBuilder fetchInitParameters() 
        {
            object reg;

            string env = HttpContext.Current.Request.ServerVariables["URL"];
            int lastSlashPos = env.LastIndexOf('/');
            if (lastSlashPos <= 0) {
                env = "e-line";
            } else {
                env = env.Substring(0, lastSlashPos+1).Trim('/');
            }

            RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\fenbezo\\dotnet\\" + env);
            if (regkey == null) {
                env = HttpContext.Current.Server.MapPath(null);
                env = env.Replace(":", "");
                env = env.Replace("/", "");
                env = env.Replace("\\", "");
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\fenbezo\\dotnet\\" + env);
            }

            // These assignments reset the same log fields that getInitParameters sets, so calling
            // this method also changes them on the instance.
            m_iLogging = 1;
            m_sLogDir = "C:\\tmp";
            m_sLogFileName = "ny_udn_fenvodex.log";

            StringBuilder retStr = new StringBuilder(25);

            if (regkey != null) {
                reg = regkey.GetValue("port");
                if (reg != null && !reg.Equals("")) {
                    // Port, engine, trycount, trywait, sockettimeout, buffersize, crypt and
                    // logging are skipped when empty. The other names are listed whenever present.
                    retStr.Append("<br><br><b>port:</b> " + reg);
                }
                reg = regkey.GetValue("logdir");
                if (reg != null) {
                    retStr.Append("<br><br><b>logdir:</b>" + reg);
                }
                reg = regkey.GetValue("host");
                if (reg != null) {
                    retStr.Append("<br><br><b>host: </b>" + reg);
                }
                reg = regkey.GetValue("ssl");
                if (reg != null) {
                    retStr.Append("<br><br><b>ssl: </b>" + reg);
                }
                reg = regkey.GetValue("engine");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>engine: </b>" + reg);
                }
                reg = regkey.GetValue("trycount");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>trycount: </b>" + reg);
                }
                reg = regkey.GetValue("trywait");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>trywait: </b>" + reg);
                }
                reg = regkey.GetValue("sockettimeout");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>sockettimeout: </b>" + reg);
                }
                reg = regkey.GetValue("buffersize");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>buffersize: </b>" + reg);
                }
                reg = regkey.GetValue("crypt");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>crypt: </b>" + reg);
                }
                reg = regkey.GetValue("logging");
                if (reg != null && !reg.Equals("")) {
                    retStr.Append("<br><br><b>logging: </b>" + reg);
                }
                reg = regkey.GetValue("logfilename");
                if (reg != null) {
                    retStr.Append("<br><br><b>logfilename: </b>" + reg);
                }
                reg = regkey.GetValue("loglevel");
                if (reg != null) {
                    retStr.Append("<br><br><b>loglevel: </b>" + reg);
                }
                reg = regkey.GetValue("homedir");
                if (reg != null) {
                    retStr.Append("<br><br><b>homedir: </b>" + reg);
                }
                reg = regkey.GetValue("root");
                if (reg != null) {
                    retStr.Append("<br><br><b>root: </b>" + reg);
                }
                reg = regkey.GetValue("layoutdir");
                if (reg != null) {
                    retStr.Append("<br><br><b>layoutdir: </b>" + reg);
                }
                reg = regkey.GetValue("imgdir");
                if (reg != null) {
                    retStr.Append("<br><br><b>imgdir: </b>" + reg );
                }
                reg = regkey.GetValue("defaultlang");
                if (reg != null) {
                    retStr.Append("<br><br><b>defaultlang: </b>" + reg);
                }
                reg = regkey.GetValue("pageinerror");
                if (reg != null) {
                    retStr.Append("<br><br><b>pageinerror: </b>" + reg);
                }
                reg = regkey.GetValue("dthost");
                if (reg != null) {
                    retStr.Append("<br><br><b>dthost: </b>" + reg);
                }
            }
            return retStr;
        }

        // Called with tags appended with obligatory string literal: $'text'$,
        // OR'ed with optional language key/variable: $'text':KEY$
        public string replaceLangTag(String tag)
        {
            // Takes a tag such as "$'Hello'$" or "$'Hello':GREET$". The text starts at index 2 and
            // ends before the last quote. It returns the session language entry for the key, or
            // for the text when no key is given, and falls back to the text itself.
            try {
                Hashtable hLang = null;
                if (HttpContext.Current.Session["hLang"] != null) {
                    hLang = (Hashtable) HttpContext.Current.Session["hLang"];
                }
                int iTagEnd = tag.LastIndexOf("'");
                // A tag whose last quote sits at index 0 or 1 has no text part and is returned
                // unchanged.
                if (iTagEnd > 1) {
                    String sText = tag.Substring(2, iTagEnd - 2);
                    // Without a loaded language table the literal text is returned as is.
                    if (hLang == null) {
                        return sText;
                    }
                    String sKey;
                    int iKeyStart = tag.IndexOf(":", iTagEnd);
                    if (iKeyStart > iTagEnd) {
                        // For "$'Hello':GREET$", the colon is at 8 and the length is 15, so the
                        // key is the 5 characters "GREET" and the closing '$' is dropped.
                        sKey = tag.Substring(iKeyStart + 1, tag.Length - 1 - (iKeyStart + 1));
                    } else {
                        sKey = sText;
                    }
                    if (hLang.ContainsKey(sKey)) {
                        return hLang[sKey].ToString();
                    } else {
                        return sText;
                    }
                } else {
                    return tag;
                }
            }
            catch (Exception e) {
                // Any exception, for example a quote too close to the start for the Substring
                // length, yields "Error".
                uLog.Log("Exception i us_generic.myGen.replaceLangTag(): " + e.Message);
                return "Error";
            }
        }


        /// <summary>
        /// Reads a language file "hk_l_&lt;lang&gt;.usp", either from disk or over HTTP, and parses
        /// lines "NAME = [value]" into a table. It returns null when the file cannot be read, and
        /// otherwise the entries parsed before any error.
        /// </summary>
        private Hashtable loadLanguage(String lang, String sURL, String sHomedir, String sRoot) 
        {
            String sUspFileName = null;
            StringBuilder incoming = null;
            Hashtable hLang = null;
            incoming = new StringBuilder();
            try {
                //  Try reading file from local
                if (!sHomedir.Equals("0")) {
                    sUspFileName = sHomedir + sRoot + "hk_l_" + lang + ".usp";
                    // Compares the directory of the real file name with that of "hk_l_.usp". A
                    // language such as "../x" changes the directory, so an ArgumentException is
                    // thrown, the outer handler catches it, and null is returned.
                    String sLangDir = Path.GetDirectoryName(Path.GetFullPath(sHomedir + sRoot + "hk_l_.usp"));
                    String sFileDir = Path.GetDirectoryName(Path.GetFullPath(sUspFileName));
                    if (!String.Equals(sLangDir, sFileDir, StringComparison.OrdinalIgnoreCase)) {
                        throw new ArgumentException("Invalid language: " + lang);
                    }
                    FileStream stm = null;
                    // A missing file throws here, which also ends in a null result.
                    stm = new FileStream(sUspFileName, FileMode.Open);
                    incoming.Append(readEverything(stm, -1));
                    stm.Close();
                } else {
                    // Read remote from browser
                    String http = "http://";
                    if (m_bSSL) {
                        http = "https://";
                    }
                    sRoot = sRoot.Replace('/', '\\');
                    // The address has the form scheme + LOCAL_ADDR:SERVER_PORT/udn_fenvodex + "\"
                    // + root + "hk_l_<lang>.usp", with slashes in root turned into backslashes.
                    sUspFileName = http + sURL + "\\" + sRoot + "hk_l_" + lang + ".usp";
                    WebClient wc = new WebClient();
                    Stream data = wc.OpenRead(sUspFileName);
                    incoming.Append(readEverything2(data, -1));
                    data.Close();
                }
                String all = incoming.ToString();
                // Lines are split on CR, and Trim removes the LF left at the start of the next
                // line.
                String[] s1 = all.Split('\r');
                hLang = new Hashtable(s1.Length);
                String s, sName="", sValue="";
                int indexPos;

                for (int i1 = 0; s1.Length > i1; i1++) {
                    s = s1[i1].Trim();
                    // Lines without '=' and lines starting with "//" are skipped, which also
                    // covers empty lines.
                    if ((indexPos = s.IndexOf("=")) == -1 || s.StartsWith("//")) {
                        continue;
                    }
                    if (s.Length == 0) {
                        continue;
                    }
                    sName = s.Substring(0, indexPos).Trim();
                    // The value lies between the first '[' and the first ']' after '='. "HELLO =
                    // [Hej] " gives name "HELLO" and value "Hej".
                    sValue = s.Substring(s.IndexOf("[", indexPos) + 1, s.IndexOf("]", indexPos) - 1 - s.IndexOf("[", indexPos)).Trim();
                    try {
                        // A repeated name makes Hashtable.Add throw. The first value is kept, and
                        // the error is logged except for language "sv".
                        hLang.Add(sName, sValue);
                    }
                    catch (Exception e) {
                        if (!lang.Equals("sv")) {
                            uLog.Log("X", "Exception i us_generic.loadLanguage(): " + e.Message);
                        }
                    }
                }

            }
            catch (Exception e) {
                if (!lang.Equals("sv")) {
                    uLog.Log("X", "Exception i udn_fenvodex.loadLanguage(): " + e.Message);
                }
            }
            return hLang;
        }

        /// Convenience methods for reading everything that you can from an InputStream.
        /// This method is guaranteed to block until the entire remote data has been
        /// recieved and returned, or an exception is thrown.  'Everything' is defined
        /// as the entire stream up till the end-of-stream.
        ///
        /// @param inStream  the InputStream to read from
        /// @param estimatedLength  length, in characters, to initially make the
        /// internal buffer to hold the incoming data
        public static String readEverything(System.IO.FileStream inStream, int estimatedLength)
        {
            // A non-positive estimate falls back to 100 KiB initial capacity.
            if (estimatedLength <= 0)
                estimatedLength = 100 * 1024;

            StringBuilder out1 = new StringBuilder(estimatedLength);
            // Reads at most 4096 bytes per call, or fewer when the estimate is smaller.
            int BLOCKSIZE = Math.Min(estimatedLength, 4096);
            byte[] b = new byte[BLOCKSIZE];
            int len;
            while ((len = inStream.Read(b, 0, BLOCKSIZE)) > 0) {
                // Code page 1252 is single-byte, so decoding each block separately never splits a
                // character across blocks.
                Encoding enc = System.Text.Encoding.GetEncoding(1252);
                out1.Append(enc.GetString(b, 0, len));
            }
            return out1.ToString();
        }

        /// Convenience methods for reading everything that you can from an InputStream.
        /// This method is guaranteed to block until the entire remote data has been
        /// recieved and returned, or an exception is thrown.  'Everything' is defined
        /// as the entire stream up till the end-of-stream.
        ///
        /// @param inStream  the InputStream to read from
        /// @param estimatedLength  length, in characters, to initially make the
        /// internal buffer to hold the incoming data
        public static String readEverything2(System.IO.Stream inStream, int estimatedLength)
        {
            // Same as readEverything but for any Stream. loadLanguage uses it for the HTTP
            // response stream and closes that stream itself.
            if (estimatedLength <= 0)
                estimatedLength = 100 * 1024;

            StringBuilder out1 = new StringBuilder(estimatedLength);
            int BLOCKSIZE = Math.Min(estimatedLength, 4096);
            byte[] b = new byte[BLOCKSIZE];
            int len;
            while ((len = inStream.Read(b, 0, BLOCKSIZE)) > 0) {
                Encoding enc = System.Text.Encoding.GetEncoding(1252);
                out1.Append(enc.GetString(b, 0, len));
            }
            return out1.ToString();
        }

        // -------------------------------------------------------------
        // Format variable(text)
        // -------------------------------------------------------------
        /**
        * Formats a variable before it is written to the HttpContext.Current
        * @param variable the variable befor it's formated
        * @param formatcodes a char array with the different format codes, which denotes
        *     how the variable should be formated.
        */
        public String formatVariable(String variable, String formatcodes)
        {
            // Applies comma-separated format codes from left to right, each working on the result
            // of the previous one. "X2,X3" turns "hELLO" into "Hello". Unknown codes are ignored,
            // and an empty input always returns "" before any code runs.
            char sep = Convert.ToChar(",");
            String[] fmtC = formatcodes.Split(sep);
            String fCode;
            int ff;
            if (variable.Equals("")) {
                return "";
            }
            for (int j = 0; j < fmtC.Length; j++) {
                fCode = fmtC[j];
                // U and X1 both uppercase the whole value.
                if (fCode.Equals("U") || fCode.Equals("X1")) {
                // ucase
                    variable = variable.ToUpper();
                } else if (fCode.StartsWith("I")) {
                // right adjusting (padding with space to left)
                    ff = Convert.ToInt32(fCode.Substring(
                            1, (fCode.Length) - 1));   // reads number after I1 or I2
                    // I<n> lowercases and trims, then right-aligns to width n. "ab" with I5
                    // becomes "   ab", and "Hello" with I2 keeps the last two characters, "lo". A
                    // non-numeric width makes Convert.ToInt32 throw.
                    variable = variable.ToLower().Trim();
                    if (variable.Length >= ff) {
                        variable = variable.Substring(
                                       variable.Length - ff, ff);
                    } else {
                        StringBuilder spc = new StringBuilder(ff);
                        for (int n = 0; n < ff - variable.Length; n++) {
                            spc.Append(" ");
                        }
                        spc.Append(variable);
                        variable = spc.ToString();
                    }
                } else if (fCode.Equals("X2")) {
                // lcase
                    variable = variable.ToLower();
                } else if (fCode.Equals("X3")) {
                // First letter uppercase
                    variable = variable.Substring(0, 1).ToUpper()
                               + variable.Substring(1).ToLower();
                } else if (fCode.Equals("Z")) {
                // Zero suppress
                    variable = variable.Equals("0") ? "" : variable;
                // Javascript "fixing"
                    //  put extra mark in www-addresses to avoid crashing javascript (e.g. hp2).  "$" or '%'
                } else if (fCode.Equals("W0")) {
                    // W0 doubles every '%' and '$'. "50%" becomes "50%%".
                    StringBuilder s = new StringBuilder(variable.Length + 25);
                    for (int jj = 0; jj < variable.Length; jj++) {
                        char c = variable[jj];
                        if (c == '%') {
                            s.Append("%%");
                        } else if (c == '$') {
                            s.Append("$$");
                        } else {
                            s.Append(c);
                        }
                    }
                    variable = s.ToString();
                                    // Quote char "'" used in strings in javascript
                } else if (fCode.Equals("W1")) {
                    // W1 puts a backslash before each single quote and backslash. "it's" becomes
                    // "it\'s".
                    StringBuilder s = new StringBuilder(variable.Length + 4);
                    for (int jj = 0; jj < variable.Length; jj++) {
                        char c = variable[jj];
                        if (c == '\'') {
                            s.Append("\\'");
                        } else if (c == '\\') {
                            s.Append("\\\\");
                        } else {
                            s.Append(c);
                        }
                    }
                    variable = s.ToString();
                                    // Modification for PDF '%' 'ord' 'spc' in text
                } else if (fCode.Equals("W3")) {
                    // W3 percent-encodes. "&quot;" becomes %22, and characters above 127, '"',
                    // '?', '#' through ''', '=', space and '+' become '%' plus their hex code. "a
                    // b" becomes "a%20b" and 'é' (233) becomes "%E9".
                    StringBuilder s = new StringBuilder(variable.Length + 12);
                    for (int jj = 0; jj < variable.Length; jj++) {
                        int a = variable[jj];
                        // The bound check ensures six characters remain before comparing with
                        // "&quot;". The index then skips its remaining five characters.
                        if (a == '&' && jj + 6 <= variable.Length
                        && variable.Substring(jj, jj + 6 - jj).Equals("&quot;")) {
                            s.Append("%22");
                            jj += 5;
                        } else if (a > 127 || a == 34 || a == 63 || (a > 34 && a < 40)
                                   || a == 61 || a == 32 || a == 43) {
                            s.Append("%");
                            s.Append(a.ToString("X2"));
                        } else {
                            s.Append((char) a);
                        }
                    }
                    variable = s.ToString();
                } else if (fCode.Equals("W4")) {
                    // W4 turns each exact, uppercase "<BR>" into CRLF. The bound check requires
                    // four characters from the '<' onward.
                    StringBuilder s = new StringBuilder(variable.Length + 25);
                    for (int jj = 0; jj < variable.Length; jj++) {
                        int a = variable[jj];
                        if (a == '<' && jj < variable.Length - 3
                        && variable.Substring(jj, jj + 4 - jj).Equals("<BR>")) {
                            s.Append("\r\n");
                            jj += 3;
                        } else {
                            s.Append((char) a);
                        }
                    }
                    variable = s.ToString();
                } else if (fCode.Equals("W5")) {
                    // Numeric character references for JavaScript menus
                    StringBuilder s = new StringBuilder(variable.Length + 12);
                    // W5 writes numeric character references. "=" becomes "&#61;". Unlike W3,
                    // spaces are kept and "&quot;" is passed through unchanged.
                    for (int jj = 0; jj < variable.Length; jj++) {
                        int a = variable[jj];
                        if (a == '&' && jj + 6 <= variable.Length
                        && variable.Substring(jj, jj + 6 - jj).Equals("&quot;")) {
                            s.Append("&quot;");
                            jj += 5;
                        } else if (a > 127 || a == 34 || a == 63 || (a > 34 && a < 40)
                                   || a == 61 || a == 43) {
                            s.Append("&#");
                            s.Append(a);
                            s.Append(";");
                        } else {
                            s.Append((char) a);
                        }
                    }
                    variable = s.ToString();
                } else if (fCode.Equals("W6")) {
                    // line breaks become spaces, [!ubr!] gets removed
                    // &quot; inside tags becomes "
                    StringBuilder s1 = new StringBuilder(variable.Length + 25);
                    // W6 tracks whether the scan is inside a tag, from '<' or character 139 up to
                    // '>' or character 155. Only there is "&quot;" replaced by a real double
                    // quote.
                    bool secure = false;
                    for (int jj = 0; jj < variable.Length; jj++) {
                        int a = variable[jj];
                        if (a == '<' || a == 139) {
                            secure = true;
                        } else if (a == '>' || a == 155) {
                            secure = false;
                        }
                        // CR, LF or a CRLF pair each become a single space. The pair is consumed
                        // together by advancing the index once more.
                        if (a == 10 || a == 13) {
                            s1.Append(" ");
                            if (a == 13 && jj < variable.Length - 1
                            && variable.Substring(jj, jj + 2 - jj).Equals("\r\n")) {
                                jj++;
                            }
                        } else if (secure && a == '&' && jj < variable.Length - 5
                                   && variable.Substring(jj, jj + 6 - jj).Equals("&quot;")) {
                            s1.Append("\"");
                            jj += 5;
                        } else if (a == '[' && jj < variable.Length - 6
                                   && variable.Substring(jj, jj + 7 - jj).Equals("[!ubr!]")) {
                            // "[!ubr!]" is dropped anywhere in the text by skipping its seven
                            // characters.
                            jj += 6;
                        } else {
                            s1.Append((char) a);
                        }
                    }
                    variable = s1.ToString();
                } else if (fCode.Equals("W7")) {
                    // W7 works like W6 (line breaks to spaces, "&quot;" inside tags to a quote)
                    // but keeps "[!ubr!]".
                    StringBuilder s1 = new StringBuilder(variable.Length + 25);
                    bool secure = false;
                    for (int jj = 0; jj < variable.Length; jj++) {
                        int a = variable[jj];
                        if (a == '<' || a == 139) {
                            secure = true;
                        } else if (a == '>' || a == 155) {
                            secure = false;
                        }
                        if (a == 10 || a == 13) {
                            s1.Append(" ");
                            if (a == 13 && jj < variable.Length - 1
                            && variable.Substring(jj, jj + 2 - jj).Equals("\r\n")) {
                                jj++;
                            }
                        } else if (secure && a == '&' && jj < variable.Length - 5
                                   && variable.Substring(jj, jj + 6 - jj).Equals("&quot;")) {
                            s1.Append("\"");
                            jj += 5;
                        } else {
                            s1.Append((char) a);
                        }
                    }
                    variable = s1.ToString();
                }
            }
            //  Finished!
            return variable;
        }
        // ---------------------------------------------------------
        // Create session : Binding-listener according to TimeOut
        // ---------------------------------------------------------
        protected void createSession(int iMode) 
        {
            // The listener is created only once per session. Later calls with another mode leave
            // the existing listener in place.
            if (HttpContext.Current.Session["se.fenbezo.listener"] == null) {
                GenBindingListener bl1 = new GenBindingListener(this, iMode, 0);
                HttpContext.Current.Session["se.fenbezo.listener"] = bl1;
            }
        }
        // -------------------------------------------------------------
        // Checks if session valid (not logged in) 
        // -------------------------------------------------------------
        public bool bLoggedIn()
        {
            return checkLoggedOn();
        }

        private bool checkLoggedOn()
        {
            return (false);
        }
    }
}

#pragma warning restore 1591
