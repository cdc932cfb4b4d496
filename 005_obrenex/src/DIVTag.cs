/*
 * Takes the opening tag of a markup fragment and treats '$'-prefixed names inside its name and id
 * attributes as record fields. The constructor reads both attributes once and counts their fields,
 * which hasData reports on. toQuery hands each field not followed by '=' to the FenbezoData object
 * as a "fenmero.RETFIELD" entry. ToString rebuilds the opening tag with fields replaced by values
 * that FenbezoReply holds for one record index, percent-encoded by encodeSpecials. After a '?' in
 * an attribute, fields become "$field=value" pairs, and in WML mode '$$' and '$(' shift where a
 * field starts.
 */
using System;
using System.Text;

namespace obrenex
{
    public class DIVTag
    {
        /// <summary>
        /// When true, a '$' followed by '$' starts the field at the second '$', and a '$' followed
        /// by '(' skips ahead to the next '$'.
        /// </summary>
        private bool bWml;
        private bool timestamp;
        private static bool bDEBUG;
        /// <summary>
        /// Opening tag only: s up to and including its first '&gt;', or an empty string when s has
        /// no '&gt;'. ToString builds its result from this value without changing it.
        /// </summary>
        private String at;
        private string id;
        private string name;
        /// <summary>
        /// Field count over name and id, fixed at construction; hasData tests it.
        /// </summary>
        private int numpar;
        /// <summary>
        /// Record index used for every FenbezoReply lookup and the value written for $RECIX.
        /// </summary>
        private int udataIndex;
        /// <summary>
        /// Passed along with each field that toQuery registers.
        /// </summary>
        private int iFromIx;
        private FenbezoData UData;
        private FenbezoReply UReply;
        public DIVTag(bool bWml, String s, FenbezoData UData, FenbezoReply uReply, int index, int iFromIx)
            : this(bWml, s, UData, uReply, index, iFromIx, false)
        {}
        public DIVTag(bool bWml, String s, FenbezoData UData, FenbezoReply uReply, int index, int iFromIx, bool timestamp)
        {
            // Everything after the first '>' is dropped, so only attributes of the opening tag are
            // ever read or rewritten.
            at = s.Substring(0, s.IndexOf('>') + 1);
            this.bWml = bWml;
            this.timestamp = timestamp;
            this.UData = UData;
            this.UReply = uReply;
            this.udataIndex = index;
            this.iFromIx = iFromIx;
            // name and id are read once here and reused by toQuery and ToString; each is null when
            // getPos does not find the attribute.
            id = readParameter(at, "id");
            name = readParameter(at, "name");
            // The appended space turns a null attribute into " ", which counts 0, and keeps
            // tag[iDolId + 1] in range inside countParameter when '$' is the last character of the
            // value.
            numpar = countParameter(name + " ");
            numpar += countParameter(id + " ");

        }
        /// <summary>
        /// Returns the attribute value between UniTag's iStartData and iEndData, or null when
        /// getPos reports the key absent.
        /// </summary>
        private string readParameter(string tag, string key)
        {
            UniTag utag = new UniTag();
            if (utag.getPos(tag, key))
            {
                return tag.Substring(utag.iStartData, utag.iEndData - utag.iStartData);
            }
            return null;
        }
        /// <summary>
        /// Counts '$' fields in tag: each field is read from the character after '$' while
        /// UniDnr.CharOK accepts it, and is counted only when the character it stops on is not '='.
        /// A field running to the end of tag leaves c as its own last character.
        /// </summary>
        private int countParameter(string tag)
        {
            char c = '0';
            if (tag == null)
                return 0;
            int iDolId = tag.IndexOf('$');
            // In WML mode the first '$' is checked for a following '$' or '('; with no '$' at all
            // this reads tag[0], which exists because both callers pass a string ending in a
            // space.
            if (bWml)
            {
                c = tag[iDolId + 1];
                if (c == '$')
                {
                    iDolId++;
                }
                else if (c == '(')
                {
                    iDolId = tag.IndexOf('$', iDolId + 1);
                }
            }
            // No '$', or a '$(' with no later '$', means no fields.
            if (iDolId < 0)
                return 0;
            int ant = 0;
            while (iDolId >= 0)
            {
                iDolId++;
                for (; iDolId < tag.Length; iDolId++)
                {
                    c = tag[iDolId];
                    if (!UniDnr.CharOK(c))
                        break;
                }
                // A field ending on '=' is left out; for example with tag "$a=$b " only "$b"
                // counts, provided CharOK accepts a and b but not '=' or ' '.
                if (c != '=')
                    ant++;
                // The next search starts one past the stopping character, so a '$' that ended the
                // scan is itself skipped.
                iDolId = tag.IndexOf('$', iDolId + 1);
                // Same WML adjustment as before the loop, applied to each later '$'.
                if (bWml && iDolId >= 0 && iDolId < tag.Length)
                {
                    c = tag[iDolId + 1];
                    if (c == '$')
                    {
                        iDolId++;
                    }
                    else if (c == '(')
                    {
                        iDolId = tag.IndexOf('$', iDolId + 1);
                    }
                }
            }
            return ant;
        }
        /// <summary>
        /// True when any field was counted, or when name contains '$' at all, so a name whose only
        /// fields end on '=' still reports data; id is not checked that second way.
        /// </summary>
        public bool hasData()
        {
            return (numpar > 0 || (name != null && (name.IndexOf("$") != -1)));
        }
        /// <summary>
        /// Registers the fields of name and then id with UData under "fenmero.RETFIELD", each with
        /// its leading '$' and with iFromIx. Unlike countParameter, a field here also ends at '$'
        /// or '.', and each attribute is scanned only when getPos finds it again in at.
        /// </summary>
        public void toQuery()
        {
            UniTag utag = new UniTag();
            String s = at;
            int iDolId;
            StringBuilder sb;
            char c = '0';
            if (utag.getPos(s, "name"))
            {
                iDolId = name.IndexOf('$');
                if (bWml && iDolId >= 0)
                {
                    c = name[iDolId + 1];
                    if (c == '$')
                    {
                        iDolId++;
                    }
                    else if (c == '(')
                    {
                        iDolId = name.IndexOf('$', iDolId + 1);
                    }
                }
                if (iDolId >= 0)
                {
                    while (iDolId >= 0)
                    {
                        sb = new StringBuilder("$");
                        iDolId++;
                        for (; iDolId < name.Length; iDolId++)
                        {
                            c = name[iDolId];
                            // A field stops at the first character CharOK rejects, or at '$' or
                            // '.', so "$a.b" yields "$a" if CharOK accepts a.
                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }
                        // c is the stopping character, or the last character of name when the
                        // field runs to the end; only a stop on '=' keeps the field out.
                        if (c != '=')
                            UData.addParNoDuplDataFromIx("fenmero.RETFIELD", sb.ToString(), iFromIx);

                        // Searching from iDolId rather than one past it lets a '$' that ended this
                        // field start the next one, so "$a$b" yields "$a" and then "$b" if CharOK
                        // accepts a and b.
                        iDolId = name.IndexOf('$', iDolId);
                        if (bWml && iDolId >= 0)
                        {
                            c = name[iDolId + 1];
                            if (c == '$')
                            {
                                iDolId++;
                            }
                            else if (c == '(')
                            {
                                iDolId = name.IndexOf('$', iDolId + 1);
                            }
                        }
                    }

                }
            }
            // The id attribute is handled the same way, after name.
            if (utag.getPos(s, "id"))
            {
                iDolId = id.IndexOf('$');
                if (bWml && iDolId >= 0)
                {
                    c = id[iDolId + 1];
                    if (c == '$')
                    {
                        iDolId++;
                    }
                    else if (c == '(')
                    {
                        iDolId = id.IndexOf('$', iDolId + 1);
                    }
                }
                if (iDolId >= 0)
                {
                    while (iDolId >= 0)
                    {
                        sb = new StringBuilder("$");
                        iDolId++;
                        for (; iDolId < id.Length; iDolId++)
                        {
                            c = id[iDolId];
                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }
                        if (c != '=')
                            UData.addParNoDuplDataFromIx("fenmero.RETFIELD", sb.ToString(), iFromIx);

                        iDolId = id.IndexOf('$', iDolId);
                        if (bWml && iDolId >= 0)
                        {
                            c = id[iDolId + 1];
                            if (c == '$')
                            {
                                iDolId++;
                            }
                            else if (c == '(')
                            {
                                iDolId = id.IndexOf('$', iDolId + 1);
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Returns at with the name and then the id attribute rewritten: text between fields is
        /// copied, each field is replaced as decided below, and text after the last field is
        /// percent-encoded. Each pass rebuilds s from the text before utag.iStart, the new value
        /// wrapped in double quotes when utag.bFnutt is set, and the text from utag.iEnd on.
        /// Because at is never changed, every call recomputes the result, including a fresh
        /// timestamp.
        /// </summary>
        public override string ToString()
        {
            int iPos = 0;

            UniTag utag = new UniTag();
            String s = at;
            String rs;
            StringBuilder sb;
            StringBuilder sb2 = new StringBuilder(100);
            StringBuilder sb3 = new StringBuilder(100);
            char c = '0';
            int iDolId;
            int iLastpos;
            int iQpos;
            
            if (utag.getPos(s, "name"))
            {
                iLastpos = 0;
                // A '?' after the first character marks the start of the query part; fields ending
                // after it are written as pairs.
                iQpos = name.IndexOf('?');
                iPos = iDolId=name.IndexOf('$');
                if (iDolId >= 0)
                {
                    sb2.Append(s.Substring(0, utag.iStart));
                    if (utag.bFnutt)
                        sb2.Append("\"");
                    while (iDolId >= 0)
                    {
                        sb = new StringBuilder("$");
                        iDolId++;
                        for (; iDolId < name.Length; iDolId++)
                        {
                            c = name[iDolId];
                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }
                        // iPos is this field's '$' (or the second '$' of a WML pair) and iLastpos
                        // the end of the previous field, so the text between them is copied
                        // unencoded.
                        sb2.Append(name.Substring(iLastpos, iPos - iLastpos));
                        rs = sb.ToString();
                        // $TIMESTAMP and $RECIX match in any letter case and are checked before
                        // the query part, so they never become pairs.
                        if (rs.ToUpper().Equals("$TIMESTAMP"))
                        {
                            DateTime d = DateTime.Now;
                            // Writes "tmst=" followed by the current time of day, for example
                            // tmst=14:05:09.1234567, without encoding.
                            sb2.Append("tmst=" + Convert.ToString(d.TimeOfDay));
                        }
                        else if (rs.ToUpper().Equals("$RECIX"))
                        {
                            sb2.Append(Convert.ToString(udataIndex));
                        }
                        else if (iQpos > 0 && iDolId > iQpos)
                        {
                            // Only the exact spelling $SELECT expands to the record's selection
                            // fields, joined by '&' and each encoded.
                            if (rs.Equals("$SELECT"))
                            {
                                bool bFirst=false;
                                int nextpos = 0;
                                String sellast = "";
                                // Searching starts at 1 and then one past each returned position,
                                // stopping at the first result of 0 or less.
                                while ((nextpos = UReply.thereIsASelectionField(nextpos+1,udataIndex)) > 0)
                                {
                                    // A field equal to the one just written is skipped, so only
                                    // consecutive repeats are dropped; bFirst turns true after the
                                    // first write so '&' goes only between items.
                                    if (!sellast.Equals(UReply.getSelectionField(nextpos)))
                                    {
                                        if (bFirst)
                                            sb2.Append("&");
                                        sb2.Append(encodeSpecials(UReply.getSelectionField(nextpos)));
                                        sellast = UReply.getSelectionField(nextpos);
                                        bFirst = true;
                                    }
                                }
                            }
                            else
                            {
                                // The field name is written as is: with name "show?$id" and record
                                // value "7 b" the output is "show?$id=7%20b", if CharOK accepts i
                                // and d.
                                sb2.Append(rs);
                                if (c != '=')
                                {
                                    sb2.Append('=');
                                    sb2.Append(encodeSpecials(UReply.findinRecord(rs, udataIndex)));
                                }
                                else
                                {
                                    // For "$a=$b" the value of $b is written, giving "$a=" plus
                                    // that value; when '=' is not followed by '$' only "$a" is
                                    // written here and the '=' with what follows is copied later
                                    // as plain text.
                                    if ((iDolId + 1) < name.Length && name[iDolId + 1] == '$')
                                    {
                                        iDolId++;
                                        sb = new StringBuilder("$");
                                        iDolId++;
                                        for (; iDolId < name.Length; iDolId++)
                                        {
                                            c = name[iDolId];
                                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                                break;
                                            sb.Append(c);
                                        }
                                        rs = sb.ToString();
                                        sb2.Append('=');
                                        sb2.Append(encodeSpecials(UReply.findinRecord(rs, udataIndex)));
                                    }
                                }
                            }
                        }
                        else
                            sb2.Append(encodeSpecials(UReply.findinRecord(rs, udataIndex)));

                        // The next search starts at the stopping character, so a '$' that ended
                        // this field begins the next one.
                        iLastpos = iDolId;
                        iPos = iDolId=name.IndexOf('$', iDolId);
                        // In WML mode '$$' makes iPos the second '$', so the first is copied as
                        // plain text before the field, and '$(' moves iPos to the next '$',
                        // copying everything up to it unchanged.
                        if (bWml)
                        {
                            if (iDolId >= 0)
                            {
                                c = name[iDolId + 1];
                                if (c == '$')
                                {
                                    iDolId++;
                                }
                                else if (c == '(')
                                {
                                    iDolId = name.IndexOf('$', iDolId + 1);
                                }
                            }
                            iPos = iDolId;
                        }
                    }
                    // Text after the last field is encoded, unlike the text between fields.
                    sb2.Append(encodeSpecials(name.Substring(iLastpos))); //kvarvarande löpande text
                    if (utag.bFnutt)
                        sb2.Append("\"");
                    sb2.Append(s.Substring(utag.iEnd));
                    s = sb2.ToString();
                }
            }

            // The id pass searches the already rewritten s, so the positions getPos returns fit
            // that string; id itself is the value read at construction.
            if (utag.getPos(s, "id"))
            {
                iLastpos = 0;
                iQpos = id.IndexOf('?');
                iPos = iDolId=id.IndexOf('$');
                if (iDolId >= 0)
                {
                    sb3.Append(s.Substring(0, utag.iStart));
                    if (utag.bFnutt)
                        sb3.Append("\"");
                    while (iDolId >= 0)
                    {
                        sb = new StringBuilder("$");
                        iDolId++;
                        for (; iDolId < id.Length; iDolId++)
                        {
                            c = id[iDolId];
                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                break;
                            sb.Append(c);
                        }

                        sb3.Append(id.Substring(iLastpos, iPos - iLastpos));

                        rs = sb.ToString();
                        if (rs.ToUpper().Equals("$TIMESTAMP"))
                        {
                            DateTime d = DateTime.Now;
                            sb3.Append("tmst=" + Convert.ToString(d.TimeOfDay));
                        }
                        else if (rs.ToUpper().Equals("$RECIX"))
                        {
                            sb3.Append(Convert.ToString(udataIndex));
                        }
                        else if (iQpos > 0 && iDolId > iQpos)
                        {
                            if (rs.Equals("$SELECT"))
                            {
                                bool bFirst = false;
                                int nextpos = 0;
                                String sellast = "";
                                while ((nextpos = UReply.thereIsASelectionField(nextpos+1, udataIndex)) > 0)
                                {
                                    if (!sellast.Equals(UReply.getSelectionField(nextpos)))
                                    {
                                        if (bFirst)
                                            sb3.Append("&");
                                        sb3.Append(encodeSpecials(UReply.getSelectionField(nextpos)));
                                        sellast = UReply.getSelectionField(nextpos);
                                        bFirst = true;
                                    }
                                }
                            }
                            else
                            {
                                sb3.Append(rs);
                                if (c != '=')
                                {
                                    sb3.Append('=');
                                    sb3.Append(encodeSpecials(UReply.findinRecord(rs, udataIndex)));
                                }
                                else
                                {
                                    if ((iDolId+1)<id.Length && id[iDolId + 1] == '$') 
                                    {
                                        iDolId++;
                                        sb = new StringBuilder("$");
                                        iDolId++;
                                        for (; iDolId < id.Length; iDolId++)
                                        {
                                            c = id[iDolId];
                                            if (!UniDnr.CharOK(c) || c == '$' || c == '.')
                                                break;
                                            sb.Append(c);
                                        }
                                        rs = sb.ToString();
                                        sb3.Append('=');
                                        sb3.Append(encodeSpecials(UReply.findinRecord(rs, udataIndex)));
                                    }
                                }
                            }
                        }
                        else
                            sb3.Append(UReply.findinRecord(rs, udataIndex));
                        
                        iLastpos = iDolId;
                        iPos = iDolId=id.IndexOf('$', iDolId);
                        if (bWml)
                        {
                            if (iDolId >= 0)
                            {
                                c = id[iDolId + 1];
                                if (c == '$')
                                {
                                    iDolId++;
                                }
                                else if (c == '(')
                                {
                                    iDolId = id.IndexOf('$', iDolId + 1);
                                }
                            }
                            iPos = iDolId;
                        }
                    }
                    sb3.Append(encodeSpecials(id.Substring(iLastpos))); //kvarvarande löpande text
                    if (utag.bFnutt)
                        sb3.Append("\"");
                    sb3.Append(s.Substring(utag.iEnd));
                    s = sb3.ToString();
                }
            }
            //Special--
            if (utag.getPos(s, "name") && name!= null && !name.Equals(""))
            {
                rs = s.Substring(utag.iStartData, utag.iEndData - utag.iStartData);
                iPos = rs.IndexOf("$RECIX");
                if (iPos >= 0)
                {
                    sb3 = new StringBuilder(100);
                    sb3.Append(s.Substring(0, utag.iStart));
                    if (utag.bFnutt)
                        sb3.Append("\"");
                    sb3.Append(rs.Substring(0, iPos));
                    sb3.Append(Convert.ToString(udataIndex));
                    // 6 is the length of "$RECIX".
                    sb3.Append(rs.Substring(iPos + 6));
                    if (utag.bFnutt)
                        sb3.Append("\"");
                    sb3.Append(s.Substring(utag.iEnd));
                    s = sb3.ToString();
                }
            }
            return s;
        }
        /// <summary>
        /// Percent-encodes space, '+' and the eight accented letters Å Ä Ö É å ä ö é using their
        /// single-byte Latin-1 codes; every other character, including '%', '&amp;' and '=', passes
        /// unchanged, and inString must not be null. For example "Å + b" becomes "%C5%20%2B%20b".
        /// </summary>
        public static String encodeSpecials(String inString)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < inString.Length; i++)
            {
                char c = inString[i];
                switch (c)
                {
                    case ' ':
                        sb.Append("%20");
                        continue;
                    case '+':
                        sb.Append("%2B");
                        continue;
                    case 'Å':
                        sb.Append("%C5");
                        continue;
                    case 'Ä':
                        sb.Append("%C4");
                        continue;
                    case 'Ö':
                        sb.Append("%D6");
                        continue;
                    case 'É':
                        sb.Append("%C9");
                        continue;
                    case 'å':
                        sb.Append("%E5");
                        continue;
                    case 'ä':
                        sb.Append("%E4");
                        continue;
                    case 'ö':
                        sb.Append("%F6");
                        continue;
                    case 'é':
                        sb.Append("%E9");
                        continue;
                    default:
                        sb.Append(c);
                        continue;
                }
            }

            return sb.ToString();
        }
    }
}
