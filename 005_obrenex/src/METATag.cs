/*
 * Reads the first tag in an HTML or WML string, takes its NAME and CONTENT attribute values, and
 * finds the $-variables inside them. The constructor must run first, because it sets the tag text
 * and both values that every other method reads. toQuery reports each variable name to the client
 * data as a fenmero.RETFIELD parameter. ToString rebuilds the tag with each variable replaced,
 * using the reply record at the stored index, the current time, the record index or the reply's
 * selection fields. In WML mode the scans treat "$$" and "$(" differently from a single '$'.
 */
using System;
using System.Text;


namespace obrenex
{
    //-----------------------------------Meta Tag-----------------------
    /// <summary>
    /// This class reads META tag and fill in the data dynamically
    /// </summary>
    public class METATag
    {
        /// <summary>
        /// When true, a "$$" pair is read from its second '$', and a "$(" makes the scan jump to
        /// the next '$' after it, in countParameter, toQuery and ToString.
        /// </summary>
        private bool bWml = false;
        private bool timestamp = false;
        /// <summary>
        /// The source text up to and including its first '&gt;'; every later lookup with UniTag
        /// works on this text or on a string rebuilt from it.
        /// </summary>
        private String at;
        private String content;
        private String name;
        /// <summary>
        /// Number of variables counted in name plus content by the constructor; hasData tests it.
        /// </summary>
        private int numpar = 0;
        /// <summary>
        /// Record index passed to every UReply lookup and written out in place of $RECIX.
        /// </summary>
        private int udataIndex = -1;

        /// <summary>
        /// Passed unchanged to UData.addParNoDuplDataFromIx for each field toQuery registers.
        /// </summary>
        private int iFromIx = -1;
        private FenbezoData UData = null;
        private FenbezoReply UReply = null;

        private static bool bDEBUG = false;

        //----
        /// <summary>
        /// The standard constructor that takes a string (HTML) containing
        /// at least the complete meta tag (<code>&lt;meta...&gt;</code>)
        /// @param UData
        /// 			the client's data instance
        /// @param uReply
        /// 			the data instance used to store server data from last reply
        /// </summary>
        public METATag(bool bWml, String s, FenbezoData UData, FenbezoReply uReply, int index, int iFromIx)
            : this(bWml, s, UData, uReply, index, iFromIx, false)
        {
        }

        //---- 

        //----
        /// <summary>
        /// The standard constructor with timestamp
        /// that takes a string (HTML) containing
        /// at least the complete meta tag (<code>&lt;meta...&gt;</code>)
        /// @param UData
        /// 			the client's data instance
        /// @param uReply
        /// 			the data instance used to store server data from last reply
        /// </summary>

        public METATag(bool bWml, String s, FenbezoData UData, FenbezoReply uReply, int index, int iFromIx, bool timestamp)
        {
            // If there is no '>', IndexOf gives -1 and the length becomes 0, so the tag is empty.
            // For "<meta name=x>rest" the tag is "<meta name=x>".
            this.at = s.Substring(0, (s.IndexOf('>')) + 1);
            this.bWml = bWml;
            this.timestamp = timestamp;
            this.UData = UData;
            this.UReply = uReply;
            this.udataIndex = index;
            this.iFromIx = iFromIx;

            // Either value is null when its attribute is not found; toQuery and ToString still
            // index into them whenever getPos finds the lowercase key.
            name = readParameter(at, "NAME");
            content = readParameter(at, "CONTENT");
            // The appended space means a '$' at the very end still has a following character for
            // the WML look-ahead. A null value concatenates to just " ", which holds no '$' and so
            // counts 0.
            numpar = countParameter(name + " ");
            numpar += countParameter(content + " ");

            if (bDEBUG)
                udn_fenvodex.uLog.DEBUG("meta: " + at + ", attr: " + numpar);
        }

        //----
        /// <summary>
        /// Reading string parameter from tag
        /// @param tag
        ///            the WML tag start character
        /// @param key
        ///            parameter
        /// @return content of the parameter as string or <code>null</code> if no
        ///         value is found
        /// </summary>
        private String readParameter(String tag, String key)
        {
            // getPos reports whether the key was found, and marks the value as the span iStartData
            // to iEndData inside the tag.
            UniTag meta = new UniTag();
            if (meta.getPos(tag, key))
            {
                return tag.Substring(meta.iStartData, meta.iEndData - meta.iStartData);
            }
            return null;
        }

        //----
        /// <summary>
        /// Get number of parameters
        /// @param tag
        /// @return count
        /// </summary>
        int countParameter(String tag)
        {
            // A variable counts unless the character that ends its name is '='. For "$a=1 $b " the
            // scan of "$a" stops on '=' and is skipped, and "$b" stops on the space and counts,
            // giving 1.
            int numTmp = 0;

            char c = '0';
            if (tag == null)
                return 0;

            int iTmpix = tag.IndexOf('$');

            if (bWml == true)
            {
                c = tag[iTmpix + 1];

                if (c == '$')
                {
                    iTmpix++;
                }
                else if (c == '(')
                {
                    iTmpix = tag.IndexOf('$', iTmpix + 1);
                }
            }

            if (iTmpix < 0)
                return 0;

            while (iTmpix >= 0)
            {
                iTmpix++;
                // The name runs over every character that UniDnr.CharOK accepts. This scan does
                // not stop at '$' or '.', as the toQuery and ToString scans do.
                for (; iTmpix < tag.Length; iTmpix++)
                {
                    c = tag[iTmpix];
                    if (UniDnr.CharOK(c) == false)
                        break;
                }
                if (c != '=')
                    numTmp++;

                // The search restarts one past the character that ended the name.
                iTmpix = tag.IndexOf('$', iTmpix + 1);

                if (bWml == true && iTmpix >= 0 && iTmpix < tag.Length)
                {
                    c = tag[iTmpix + 1];

                    if (c == '$')
                    {
                        iTmpix++;
                    }
                    else if (c == '(')
                    {
                        iTmpix = tag.IndexOf('$', iTmpix + 1);
                    }
                }
            }
            return numTmp;
        }

        //----

        //----
        public bool hasData()
        {
            // True also when name holds a '$' whose variables were all skipped for being followed
            // by '=', so "$a=1" in NAME still counts as data.
            return (numpar > 0 || (name != null && name.IndexOf("$") != -1));
        }

        //----
        public void toQuery()
        {
            // For each variable in name and then in content, builds "$" plus the following name
            // characters, stopping at a character CharOK rejects, '$' or '.'. It registers that
            // string unless the stop character is '='. For "$cust.id" the registered field is
            // "$cust".
            int iTmpix;
            UniTag meta = new UniTag();
            String sTmp = at;
            StringBuilder sb;
            char c = '0';

            // getPos is used only to confirm the attribute is present; the scan itself runs over
            // the name value read in the constructor.
            if (meta.getPos(sTmp, "name"))
            {
                // behöver inte ta hänsyn till fnutt or not här
                iTmpix = name.IndexOf('$');
                // Applies the WML handling of "$$" and "$(" to the first variable before the loop
                // starts.
                if (bWml == true && iTmpix >= 0)
                {
                    c = name[iTmpix + 1];

                    if (c == '$')
                    {
                        iTmpix++;
                    }
                    else if (c == '(')
                    {
                        iTmpix = name.IndexOf('$', iTmpix + 1);
                    }
                }

                if (iTmpix >= 0)
                {
                    while (iTmpix >= 0)
                    {
                        sb = new StringBuilder("$");
                        iTmpix++;
                        for (; iTmpix < name.Length; iTmpix++)
                        {
                            c = name[iTmpix];
                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }
                        if (c != '=')
                            UData.addParNoDuplDataFromIx("fenmero.RETFIELD", sb.ToString(), iFromIx);

                        // The search restarts at the stop character itself, so in "$a$b" the '$'
                        // that ended "$a" is found as the start of "$b".
                        iTmpix = name.IndexOf('$', iTmpix);
                        if (bWml == true && iTmpix >= 0)
                        {
                            c = name[iTmpix + 1];

                            if (c == '$')
                            {
                                iTmpix++;
                            }
                            else if (c == '(')
                            {
                                iTmpix = name.IndexOf('$', iTmpix + 1);
                            }
                        }
                    } // end while
                }
            }

            // Same pass as for name, over the CONTENT value.
            if (meta.getPos(sTmp, "content"))
            {
                iTmpix = content.IndexOf('$');
                if (bWml == true && iTmpix >= 0)
                {
                    c = content[iTmpix + 1];

                    if (c == '$')
                    {
                        iTmpix++;
                    }
                    else if (c == '(')
                    {
                        iTmpix = content.IndexOf('$', iTmpix + 1);
                    }
                }

                if (iTmpix >= 0)
                {
                    while (iTmpix >= 0)
                    {
                        sb = new StringBuilder("$");

                        iTmpix++;
                        for (; iTmpix < content.Length; iTmpix++)
                        {
                            c = content[iTmpix];
                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }
                        if (c != '=')
                            UData.addParNoDuplDataFromIx("fenmero.RETFIELD", sb.ToString(), iFromIx);

                        iTmpix = content.IndexOf('$', iTmpix);
                        if (bWml == true && iTmpix >= 0)
                        {
                            c = content[iTmpix + 1];

                            if (c == '$')
                            {
                                iTmpix++;
                            }
                            else if (c == '(')
                            {
                                iTmpix = content.IndexOf('$', iTmpix + 1);
                            }
                        }
                    } // end while
                }
            }
        }

        //----
        public override String ToString()
        {
            // Three passes. The name pass and the content pass each copy the tag, putting
            // replacement text in place of each variable. A last pass replaces one $RECIX left in
            // the rewritten NAME value. Each pass works on sTmp as the previous pass left it, so
            // getPos positions always refer to the current string.
            String sTmp = at;
            String sDummy;
            StringBuilder sb;
            StringBuilder sbCont = new StringBuilder(100);
            StringBuilder sbContent = new StringBuilder(100);
            StringBuilder sb1;
            char c = '0';
            int iOld, iTmpix, iStart, iEnd;
            UniTag meta = new UniTag();

            if (meta.getPos(sTmp, "name"))
            {
                // iOld marks the start of literal text not yet copied, iTmpix the '$' where that
                // text ends, iStart the scan position, and iEnd the first '?'. Variables after
                // that '?' are written as query fields.
                iOld = 0;
                iEnd = name.IndexOf('?');
                // The first '$' is taken as found; the WML handling of "$$" and "$(" applies only
                // to the later ones, below.
                iTmpix = iStart = name.IndexOf('$');

                if (iStart >= 0)
                {
                    // Copies everything before the value, then an opening quote if getPos saw the
                    // value quoted.
                    sbCont.Append(sTmp.Substring(0, meta.iStart));
                    if (meta.bFnutt)
                        sbCont.Append("\"");

                    while (iStart >= 0)
                    {
                        sb = new StringBuilder("$");

                        iStart++;
                        for (; iStart < name.Length; iStart++)
                        {
                            c = name[iStart];
                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }

                        // Copies the literal text between the end of the previous variable and
                        // this '$'.
                        sbCont.Append(name.Substring(iOld, iTmpix - iOld));
                        sDummy = sb.ToString();

                        // Matched in any case, and replaced by "tmst=" plus the current time of
                        // day.
                        if (sDummy.ToUpper().Equals("$TIMESTAMP"))
                        {
                            DateTime d = DateTime.Now;
                            sbCont.Append("tmst=" + Convert.ToString(d.TimeOfDay));
                        }
                        else if (sDummy.ToUpper().Equals("$RECIX"))
                        {// måste läggas in i UReply
                            sbCont.Append(Convert.ToString(udataIndex));
                        }
                        else if ((iEnd > 0) && (iStart > iEnd))
                        { // all search fields
                            // Matched only in upper case. The fields are appended in the order
                            // thereIsASelectionField returns them, starting from index 1 and
                            // joined by '&', and a field equal to the one just written is skipped.
                            // The loop ends when the call returns 0 or less.
                            if (sDummy.Equals("$SELECT"))
                            {
                                bool bComma = false;
                                int iJ = 0;
                                String sSel = "";
                                while ((iJ = UReply.thereIsASelectionField(iJ + 1, udataIndex)) > 0)
                                {
                                    if (!sSel.Equals(UReply.getSelectionField(iJ)))
                                    {
                                        if (bComma)
                                            sbCont.Append("&");
                                        sbCont.Append(encodeSpecials(UReply.getSelectionField(iJ)));
                                        sSel = UReply.getSelectionField(iJ);
                                        bComma = true;
                                    }
                                }
                            }
                            else
                            {
                                // A query variable is written as "$name=value". When it is
                                // followed by "=$other", the value comes from $other, so "?$a=$b"
                                // gives "$a=" plus the value of $b. When '=' is followed by
                                // anything else, only "$a" is written and the rest is copied as
                                // literal text.
                                sbCont.Append(sDummy);
                                if (c != '=')
                                {
                                    sbCont.Append('=');
                                    sbCont.Append(encodeSpecials(UReply.findinRecord(sDummy, udataIndex)));
                                }
                                else
                                {
                                    if ((iStart + 1) < name.Length && name[iStart + 1] == '$')
                                    {
                                        iStart++;

                                        sb1 = new StringBuilder("$");

                                        iStart++;
                                        for (; iStart < name.Length; iStart++)
                                        {
                                            c = name[iStart];
                                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                                break;
                                            sb1.Append(c);
                                        }

                                        sDummy = sb1.ToString();

                                        sbCont.Append('=');
                                        sbCont.Append(encodeSpecials(UReply.findinRecord(sDummy, udataIndex)));
                                    }
                                }
                            }
                        }
                        else
                        {// bara det man frågat efter
                            // Before the query part, the variable is replaced by its encoded
                            // record value alone.
                            sbCont.Append(encodeSpecials(UReply.findinRecord(sDummy, udataIndex)));
                        }

                        // The stop character is not consumed, so the next literal copy starts with
                        // it.
                        iOld = iStart;
                        iTmpix = iStart = name.IndexOf('$', iStart);
                        // In WML mode the literal copy runs up to the new iStart, so a "$$" keeps
                        // its first '$' as text and a "$(" keeps everything up to the next '$'.
                        if (bWml == true)
                        {
                            if (iStart >= 0)
                            {
                                c = name[iStart + 1];

                                if (c == '$')
                                {
                                    iStart++;
                                }
                                else if (c == '(')
                                {
                                    iStart = name.IndexOf('$', iStart + 1);
                                }
                            }
                            iTmpix = iStart;
                        }
                    } // end while

                    // The tail after the last variable is encoded, then the closing quote and the
                    // rest of the tag after the value are added.
                    sbCont.Append(encodeSpecials(name.Substring(iOld)));
                    if (meta.bFnutt)
                    {// med fnutt
                        sbCont.Append("\"");
                        sbCont.Append(sTmp.Substring(meta.iEnd));
                        sTmp = sbCont.ToString();
                    }
                    else
                    {// utan fnutt
                        sbCont.Append(sTmp.Substring(meta.iEnd));
                        sTmp = sbCont.ToString();
                    }
                }
            }

            // getPos runs again on the string as rewritten by the name pass, but the variables are
            // still read from the content field.
            if (meta.getPos(sTmp, "content"))
            {
                iOld = 0;
                iEnd = content.IndexOf('?');
                iTmpix = iStart = content.IndexOf('$');
                if (iStart >= 0)
                {
                    sbContent.Append(sTmp.Substring(0, meta.iStart));
                    if (meta.bFnutt)
                        sbContent.Append("\"");

                    while (iStart >= 0)
                    {
                        sb = new StringBuilder("$");
                        iStart++;
                        for (; iStart < content.Length; iStart++)
                        {
                            c = content[iStart];
                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }

                        sbContent.Append(content.Substring(iOld, iTmpix - iOld));
                        sDummy = sb.ToString();

                        if (sDummy.ToUpper().Equals("$TIMESTAMP"))
                        {
                            DateTime d = DateTime.Now;
                            sbContent.Append("tmst=" + Convert.ToString(d.TimeOfDay));
                        }
                        else if (sDummy.ToUpper().Equals("$RECIX"))
                        {// måste läggas in i UReply
                            sbContent.Append(Convert.ToString(udataIndex));
                        }
                        else if ((iEnd > 0) && (iStart > iEnd))
                        { // a:la search fields
                            if (sDummy.Equals("$SELECT"))
                            {
                                bool bComma = false;
                                int iJ = 0;
                                String sSel = "";
                                while ((iJ = UReply.thereIsASelectionField(iJ + 1, udataIndex)) > 0)
                                {
                                    if (!sSel.Equals(UReply.getSelectionField(iJ)))
                                    {
                                        if (bComma)
                                            sbContent.Append("&");
                                        sbContent.Append(encodeSpecials(UReply.getSelectionField(iJ)));
                                        sSel = UReply.getSelectionField(iJ);
                                        bComma = true;
                                    }
                                }
                            }
                            else
                            {
                                sbContent.Append(sDummy);
                                if (c != '=')
                                {
                                    sbContent.Append('=');
                                    sbContent.Append(encodeSpecials(UReply.findinRecord(sDummy, udataIndex)));
                                }
                                else
                                {
                                    if ((iStart + 1) < content.Length && content[iStart + 1] == '$')
                                    {
                                        iStart++;

                                        sb1 = new StringBuilder("$");

                                        iStart++;
                                        for (; iStart < content.Length; iStart++)
                                        {
                                            c = content[iStart];
                                            if (UniDnr.CharOK(c) == false || c == '$' || c == '.')
                                                break;
                                            sb1.Append(c);
                                        }

                                        sDummy = sb1.ToString();

                                        sbContent.Append('=');
                                        sbContent.Append(encodeSpecials(UReply.findinRecord(sDummy, udataIndex)));
                                    }
                                }
                            }
                        }
                        else
                        {// bara det man frågat efter

                            // Unlike the name pass, the plain replacement here is appended without
                            // encodeSpecials.
                            sbContent.Append(UReply.findinRecord(sDummy, udataIndex));
                        }

                        iOld = iStart;
                        iTmpix = iStart = content.IndexOf('$', iStart);
                        if (bWml == true)
                        {
                            if (iStart >= 0)
                            {
                                c = content[iStart + 1];

                                if (c == '$')
                                {
                                    iStart++;
                                }
                                else if (c == '(')
                                {
                                    iStart = content.IndexOf('$', iStart + 1);
                                }
                            }
                            iTmpix = iStart;
                        }
                    } // end while

                    sbContent.Append(encodeSpecials(content.Substring(iOld)));
                    if (meta.bFnutt)
                    {// med fnutt
                        sbContent.Append("\"");
                        sbContent.Append(sTmp.Substring((meta.iEnd)));
                        sTmp = sbContent.ToString();
                    }
                    else
                    {// utan fnutt
                        sbContent.Append(sTmp.Substring(meta.iEnd));
                        sTmp = sbContent.ToString();
                    }
                }
            }
            // Reads the NAME value back out of the rewritten tag and replaces its first exact
            // "$RECIX" with the record index. The 6 skipped characters are the length of "$RECIX".
            if (meta.getPos(sTmp, "name") && name != null && !name.Equals(""))
            {
                // kolla $RECIX i name
                sDummy = sTmp.Substring(meta.iStartData, meta.iEndData - meta.iStartData);
                iTmpix = sDummy.IndexOf("$RECIX");
                if (iTmpix >= 0)
                {
                    sbContent = new StringBuilder(100);
                    sbContent.Append(sTmp.Substring(0, meta.iStart));
                    if (meta.bFnutt)
                        sbContent.Append("\"");
                    sbContent.Append(sDummy.Substring(0, iTmpix));
                    sbContent.Append(Convert.ToString(udataIndex));
                    sbContent.Append(sDummy.Substring(iTmpix + 6));
                    if (meta.bFnutt)
                        sbContent.Append("\"");
                    sbContent.Append(sTmp.Substring(meta.iEnd));
                    sTmp = sbContent.ToString();
                }
            }
            return sTmp;
        }

        //-------------------------
        //---Encode Special Character
        //-------------------------
        public static String encodeSpecials(String instring)
        {
            // Replaces space with %20 and '+' with %2B, and maps the listed accented letters to
            // their single-byte Latin-1 percent codes. Every other character, including '%', '&'
            // and '=', is copied as is, so "a b+c" becomes "a%20b%2Bc". A null input throws on
            // Length.
            StringBuilder outstring = new StringBuilder();
            int i;
            char c;

            for (i = 0; i < instring.Length; i++)
            {
                c = instring[i];

                // The default label sits in the middle of the switch; C# matches the cases
                // regardless of their order.
                switch (c)
                {
                    case ' ':
                        outstring.Append("%20");
                        break;
                    case '+':
                        outstring.Append("%2B");
                        break;
                    default:
                        outstring.Append(c);
                        break;

                    case 'å':
                        outstring.Append("%E5");
                        break;
                    case 'Å':
                        outstring.Append("%C5");
                        break;
                    case 'ä':
                        outstring.Append("%E4");
                        break;
                    case 'Ä':
                        outstring.Append("%C4");
                        break;
                    case 'ö':
                        outstring.Append("%F6");
                        break;
                    case 'Ö':
                        outstring.Append("%D6");
                        break;
                    case 'É':
                        outstring.Append("%C9");
                        break;
                    case 'é':
                        outstring.Append("%E9");
                        break;
                }
            }
            return outstring.ToString();
        }
    }
}
