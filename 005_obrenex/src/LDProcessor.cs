/*
 * Holds the state fields for a processor; only the constructors act, the second storing a session
 * id and an SSL flag. Every other field keeps its initializer, so m_xmltype starts as DATABLOCK
 * and m_errortext as an empty string.
 */
using System;
using System.Xml;
using System.Collections;
using System.Text;

namespace obrenex
{
    public class LDProcessor
    {
        private int m_xmltype = DATABLOCK;
        private XmlReader m_xmlParser;
        private LayerLayout m_layout;
        private String m_errortext = "";
        private String m_xmlsource;
        private StringBuilder m_htmlOutput;
        private BROWSERTag m_browsertag;
        private String m_sessionId;
        private Hashtable m_fontClasses;
        private bool m_bSSL;
        private Text m_text;
        private StringBuilder m_charBuff;
        private Image m_image;
        /// <summary>
        /// Type codes 0, 1 and 2, of which DATABLOCK is m_xmltype's starting value.
        /// </summary>
        public static int LAYOUT = 0;
        public static int DATABLOCK = 1;
        public static int SINGLEGRAPHIC = 2;
        private Hashtable m_dataBuffer;
        private static String defaultClass = "{ font-family: Arial; font-size: 12px; }";

        public LDProcessor()
        {
        }

        public LDProcessor(String sessionId, bool bSSL)
        {
            m_bSSL = bSSL;
            m_sessionId = sessionId;
        }
    }
}
