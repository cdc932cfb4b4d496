/*
 * Loads an HTML or WML template, either over HTTP(S) or from a local home directory, and processes
 * its '<' tags, '$' fields and '[' bracket expressions in one of two passes. scanPage walks the
 * template without writing anything and records in a FenbezoData query which sections, records, IF
 * conditions and data fields the page needs, mostly as fenmero.* parameters. parsePage walks it
 * again and writes the page to a TextWriter, filling fields from a FenbezoReply, the ASP.NET
 * session and a language table, and repeats RECORD bodies by rewinding the Unistring. Both passes
 * share the sectionTag stack and its tagLevel depth, so a template with unbalanced SECTION tags
 * leaves tagLevel raised for a later pass on the same instance. Only parsePage uses the ifTag
 * stack, which Print consults to drop output inside inactive IF branches.
 */
using System;
using System.Web;
using System.Net;
using System.IO;
using System.Text;
using System.Collections;

namespace obrenex
{
  public class FenbezoParse
  {
    /// <summary>
    /// Field marker as a string; field names are stored and looked up with this prefix, e.g. "$" +
    /// "AB" gives the key "$AB".
    /// </summary>
    public const string sDI = "$";
    /// <summary>
    /// Character code of '$', compared against the int values returned by Unistring.read.
    /// </summary>
    public const int iDI = 36;

    /// <summary>
    /// Destination for parsePage output; set by ParseHtmlFile and written only through Print.
    /// </summary>
    private TextWriter m_out;
    /// <summary>
    /// Template name as given by the caller; besides locating the file it selects special HEAD and
    /// BODY handling for sys_stat and tree/js templates.
    /// </summary>
    private string m_sHtmlTemplate;
    private FileStream m_in;
    /// <summary>
    /// When set, "$(" sequences are passed through or skipped as script and "$$" is read as a
    /// single field marker.
    /// </summary>
    private bool bWml;
    private string m_lang;
    /// <summary>
    /// Text substituted for the first "[p]" in HEAD, META, INPUT, IMG, A, TEXTAREA, FORM, DIV and
    /// SPAN tags, and passed to showSys_STAT.
    /// </summary>
    private string m_sPar;
    private bool m_bSSL;
    private Stream m_documentBase;

    /// <summary>
    /// Depth of currently open SECTION tags and the next free slot in sectionTag; the innermost
    /// open section is sectionTag[tagLevel-1].
    /// </summary>
    private int tagLevel;
    /// <summary>
    /// Fixed to 20 slots, so SECTION nesting deeper than 20 levels indexes past the array.
    /// </summary>
    private SECTIONTag[] sectionTag = new SECTIONTag[20];
    /// <summary>
    /// Depth of open IF tags during parsePage; ifTag[ifLevel-1] is the innermost condition that
    /// Print checks.
    /// </summary>
    private int ifLevel;
    private IFTag[] ifTag = new IFTag[20];
    /// <summary>
    /// Per IF depth, whether the enclosing branch is active; recomputed from the parent IFTag each
    /// time parsePage reads a '&lt;' tag.
    /// </summary>
    private bool[] bIfelseOK = new bool[20];

    /// <summary>
    /// Only stores the mode flags; no template is read until ParseHtmlFile, ShowHtmlFile or
    /// ScanHtmlFile is called.
    /// </summary>
    public FenbezoParse(bool bWml,string sLang,string sPar,bool bSSL)
    {
      this.bWml = bWml;
      m_bSSL = bSSL;
      m_lang = sLang;
      m_sPar = sPar;
    }

    public static void main(String[] args)
    {
      FenbezoParse upar = new FenbezoParse(false,"sv","",false);
    }

    /// <summary>
    /// Returns "" when the name has a dot after its first character, else ".htm": "start" gives
    /// "start.htm", "start.html" stays as is, and ".x" (dot at index 0) gives ".x.htm".
    /// </summary>
    private string Ext(string sFileName)
    {
      if (sFileName.IndexOf(".") > 0)
      {
        return "";
      }
      else
      {
        return ".htm";
      }
    }

    /// <summary>
    /// Reads the template into a Unistring and hands it to parsePage; returns parsePage's result,
    /// or false after logging when loading or parsing throws.
    /// </summary>
    public bool ParseHtmlFile(FenbezoReply Reply,TextWriter toClient,string sURL,string sRoot,string sHtmlTemplate,string sHomedir,string sFenmeroStatus,bool bUseDynacount)
    {
      m_out = toClient;
      m_sHtmlTemplate = sHtmlTemplate;
      Unistring buf = new Unistring(6000);
      try
      {
        string tpath;
        // A home directory of "0" means the template is fetched over HTTP from sURL instead of the
        // file system.
        if (sHomedir.Equals("0"))
        {
          string abs;
          if (m_bSSL)
          {
            abs = "https://";
          }
          else
          {
            abs = "http://";
          }
          tpath = sURL + sRoot + this.m_sHtmlTemplate + Ext(this.m_sHtmlTemplate);
          tpath = tpath.Replace("\\","/");
          tpath = tpath.Replace("//","/");
          // The scheme is added only after collapsing "//", so its own double slash is kept.
          tpath = abs + tpath;
          // Both the client and the response stream are disposed when reading ends, including when
          // it throws.
          using (WebClient wc = new WebClient())
          using (Stream fs = wc.OpenRead(tpath))
            buf.append(readEverything2(fs,-1));
        }
        else
        {
          // Local path built by plain concatenation, so sHomedir and sRoot must carry their own
          // separators.
          tpath = sHomedir + sRoot + m_sHtmlTemplate + Ext(m_sHtmlTemplate);
          udn_fenvodex.uLog.Log("Parse - Kör homedir, path=" + tpath);
          // Rejects any template whose resolved path lies outside sHomedir + sRoot, e.g. a name
          // containing "..\"; FileNotFoundException is an IOException, so it is logged below and
          // the method returns false.
          if (!IsInsideFolder(sHomedir + sRoot, tpath))
          {
            throw new FileNotFoundException("Template not found", tpath);
          }
          m_in = new FileStream(tpath,FileMode.Open);
          // Bytes are decoded as code page 1252 by readEverything.
          buf.append(readEverything(m_in,-1));
          m_in.Close();
        }
        return parsePage(sURL, sRoot, Reply, buf, sFenmeroStatus, bUseDynacount);
      }
      catch (IOException e)
      {
        udn_fenvodex.uLog.Log("S","UParse.ParseHtmlFile - IOException: " + e.Message);
      }
      catch (Exception e)
      {
        udn_fenvodex.uLog.Log("S","UParse.ParseHtmlFile - Exception: " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Resolves both paths to absolute form and checks a case-insensitive prefix; an empty base is
    /// treated as the current directory.
    /// </summary>
    private static bool IsInsideFolder(string sBase, string sPath)
    {
      string root = Path.GetFullPath(sBase.Length > 0 ? sBase : ".");
      // Appending a separator keeps "C:\web\app" from matching "C:\web\app2\x", which shares the
      // same text prefix.
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
      {
        root += Path.DirectorySeparatorChar;
      }
      string full = Path.GetFullPath(sPath);
      return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same as ParseHtmlFile with status "0" and no dynamic count, so &lt;/BODY&gt; is printed
    /// unchanged unless the template name starts with sys_stat.
    /// </summary>
    public bool ShowHtmlFile(FenbezoReply Reply,TextWriter toClient,string sURL,string sRoot,string sHtmlTemplate,string sHomedir)
    {
      return ParseHtmlFile(Reply,toClient,sURL,sRoot,sHtmlTemplate,sHomedir,"0",false);
    }

    /// <summary>
    /// Loads the template like ParseHtmlFile and runs scanPage to fill Query; returns false after
    /// tracing and logging when loading or scanning throws.
    /// </summary>
    public bool ScanHtmlFile(FenbezoData Query,string sURL,string sRoot,string sHtmlTemplate,string sHomedir,bool bUseDynacount)
    {
      Unistring buf = new Unistring(6000);
      m_sHtmlTemplate = sHtmlTemplate;
      try
      {
        string tpath;
        string abs;
        if (sHomedir.Equals("0"))
        {
          if (m_bSSL)
          {
            abs = "https://";
          }
          else
          {
            abs = "http://";
          }
          // Unlike ParseHtmlFile this inserts "/" between sURL and sRoot; the following "//"
          // replacement removes it again when sRoot already starts with a slash.
          tpath = sURL + "/" + sRoot + m_sHtmlTemplate + Ext(m_sHtmlTemplate);
          tpath = tpath.Replace("\\","/");
          tpath = tpath.Replace("//","/");
          tpath = abs + tpath;
          using (WebClient wc = new WebClient())
          using (Stream fs = wc.OpenRead(tpath))
            buf.append(readEverything2(fs,-1));
        }
        else
        {
          tpath = sHomedir + sRoot + m_sHtmlTemplate + Ext(m_sHtmlTemplate);
          if (!IsInsideFolder(sHomedir + sRoot, tpath))
          {
            throw new FileNotFoundException("Template not found", tpath);
          }
          m_in = new FileStream(tpath,FileMode.Open);
          buf.append(readEverything(m_in,-1));
          m_in.Close();
        }
        return scanPage(Query,buf,bUseDynacount);
      }
      catch (IOException e)
      {
        // Errors go to the request's trace output as well as the log.
        HttpContext.Current.Trace.Write("ScanHtmlFile IOException: "+e.Message);
        udn_fenvodex.uLog.Log("ScanHtmlFile IOException: "+e.Message);
      }
      catch (Exception e)
      {
        HttpContext.Current.Trace.Write("ScanHtmlFile Exception: "+e.Message);
        udn_fenvodex.uLog.Log("ScanHtmlFile Exception: "+e.Message);
      }
      return false;
    }

    /// <summary>
    /// Walks the template once without output and adds to Query the parameters the data source
    /// needs: section boundaries with command, database, index, key, count and beta, record
    /// markers, authorisation level, layout requests and each data field referenced by tags, IF
    /// conditions and '[' or '$' expressions. Always returns true; a tag that throws is logged and
    /// skipped.
    /// </summary>
    public bool scanPage(FenbezoData Query, Unistring instring, bool bUseDynacount)
    {
      int c, iFirst;
      string tag="";

      // IF state is kept in locals here, so scanning never touches the ifTag stack that Print uses
      // during parsePage.
      int If_Level = 0;
      IFTag[] pIf_stag = new IFTag[20];
      bool[] pb_ifok = new bool[20];
      HttpContext.Current.Trace.Write("scanPage()");
      while((c=instring.read()) != -1)
      {
        // A '<', '$' or '[' starts markup; every other character is ignored in this pass.
        if (c == '<' || c == iDI || c == '[') //36=$  60=<
        {
          // The character after the marker; a space means the marker is literal text and both
          // characters are skipped.
          iFirst = instring.read(); //32 = ' '
          if (iFirst != 32)
          {
            if (bWml)
            {
              // In WML mode "$(" is not a field; both characters are dropped and scanning resumes
              // after the '('.
              if (c == iDI && iFirst == '(')
              {
                continue;  //Hopp över wml/wmlscript
              }
              if (c == iDI && iFirst == iDI) //Hopp över wml/wmlscript
              {
                iFirst = instring.read();
              }
            }
            // Errors are caught per tag, so one malformed tag is logged and the rest of the
            // template is still scanned.
            try
            {
              if (c == '<')
              {
                tag = scanTag(iFirst,instring);
                // Each '<' tag refreshes whether the current IF depth is active, taken from the
                // innermost IFTag; '[' and '$' markup reuses the value set at the most recent '<'
                // tag.
                if (If_Level > 0)
                {
                  pb_ifok[If_Level] = pIf_stag[If_Level-1].UseSection();
                }
                else
                {
                  pb_ifok[If_Level] = true;
                }
                // Tags are matched by case-insensitive prefix in this order, so "<ELSEIF " must be
                // tested before the broader "<ELSE".
                if (tag.ToUpper().StartsWith("<SECTION "))
                {
                  //CreateSection
                  if (pb_ifok[If_Level])
                  {
                    // Only SECTIONs in active branches are opened; a skipped SECTION does not
                    // raise tagLevel, but its </SECTION still lowers it when the branch state at
                    // that point is active.
                    sectionTag[tagLevel] = new SECTIONTag(tag, Query);
                    Query.addPar("fenmero.SECTION",sectionTag[tagLevel].sName);
                    Query.addPar("fenmero.COMMAND",sectionTag[tagLevel].sCommand);
                    Query.addPar("fenmero.DATABASE",sectionTag[tagLevel].sDatabase);
                    Query.addPar("fenmero.INDEX",sectionTag[tagLevel].sIndex);
                    if (sectionTag[tagLevel].sKey != null)
                    {
                      Query.addPar("fenmero.KEY",sectionTag[tagLevel].sKey);
                    }

                    // With dynamic counting, COUNT is sent only when the session's dyncnt_sect
                    // names this section, using the session's dyncnt_count; otherwise no COUNT is
                    // added for it.
                    if (bUseDynacount)
                    {
                      string dync = (string)HttpContext.Current.Session["dyncnt_sect"];
                      if (dync != null && dync.Equals(sectionTag[tagLevel].sName))
                      {
                        string dynval = (string)HttpContext.Current.Session["dyncnt_count"];
                        Query.addPar("fenmero.COUNT",dynval);
                      }
                    }
                    else
                    {
                      Query.addPar("fenmero.COUNT",sectionTag[tagLevel].count.ToString());
                    }

                    Query.addPar("fenmero.BETA",sectionTag[tagLevel].sBeta);
                    // XML sections other than xmlgraphic record their name in the session as
                    // LAYOUTNAME and ask for the layout with LAYOUT=get when hasLayout answers
                    // false.
                    if (sectionTag[tagLevel].isXMLSection())
                    {
                      if (!sectionTag[tagLevel].getXMLName().Equals("xmlgraphic"))
                      {
                        Query.addPar("fenmero.XMLNAME",sectionTag[tagLevel].getXMLName());
                        HttpContext.Current.Session["LAYOUTNAME"] = sectionTag[tagLevel].getXMLName();
                        if (!hasLayout(HttpContext.Current.Session.SessionID,sectionTag[tagLevel].getXMLName()))
                        {
                          Query.addPar("fenmero.LAYOUT","get");
                        }
                        if (sectionTag[tagLevel].hasKey())
                        {
                          HttpContext.Current.Session["XMLUSERDATA"] = "true";
                        }
                      }
                    }
                    // Stores the current parameter count on the section; later
                    // addParNoDuplDataFromIx calls in this section pass it as their start index.
                    sectionTag[tagLevel].setreadrecords(Query.getParCount());
                    tagLevel++;
                  }
                }
                else if (tag.ToUpper().StartsWith("<RECORD ") && tagLevel > 0 && pb_ifok[If_Level])
                {
                  // Each RECORD marker moves the section's stored start index past the parameters
                  // added so far.
                  Query.addPar("fenmero.RECORD","1");
                  sectionTag[tagLevel-1].setreadrecords(Query.getParCount());
                }
                else if (tag.ToUpper().StartsWith("<IF "))
                {
                  // The new IFTag is given Query and the parent branch state, so nested conditions
                  // evaluate only within an active parent.
                  pIf_stag[If_Level] = new IFTag(tag, Query, pb_ifok[If_Level], HttpContext.Current);
                  If_Level++;
                  // Fields used in the IF condition are requested whether or not the branch is
                  // active; they need a surrounding section, otherwise the exception is logged.
                  IFTag ift=new IFTag(tag);
                  if (ift.isSrcDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",ift.srcDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  if (ift.isValueDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",ift.valueDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                }
                else if (tag.ToUpper().StartsWith("<ELSEIF ") && (If_Level > 0))
                {
                  pIf_stag[If_Level-1].ELIFTag(tag, Query, HttpContext.Current);
                  IFTag ift=new IFTag(tag);
                  if (ift.isSrcDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",ift.srcDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  if (ift.isValueDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",ift.valueDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                }
                else if (tag.ToUpper().StartsWith("<ELSE") && (If_Level > 0))
                {
                  pIf_stag[If_Level-1].ELSETag();
                }
                else if ((tag.ToUpper().StartsWith("<ENDIF") || tag.ToUpper().StartsWith("</IF")) && (If_Level > 0))
                {
                  // Only the depth drops; the IFTag left in the array is replaced when the next IF
                  // at that depth opens.
                  If_Level--;
                }
                else if (tag.ToUpper().StartsWith("<!AUTH"))
                {
                  // Takes the text between the first '=' and the first '>', trimming quotes only
                  // when it starts with one: <!AUTH = "3"> gives 3, while <!AUTH= 3> keeps " 3".
                  string auth_level=tag.Substring(tag.IndexOf("=")+1,(tag.IndexOf(">")-tag.IndexOf("=")-1));
                  if (auth_level.Trim().StartsWith("\""))
                  {
                    auth_level=auth_level.Trim().Trim('"');
                  }
                  Query.addPar("fenmero.AUTH",auth_level);
                }
                else if (tag.ToUpper().StartsWith("<XMLGRAPHIC ") && pb_ifok[If_Level])
                {
                  // Needs an open section, since it reads the innermost section's index; the
                  // layout name is sent lower-cased.
                  XMLGRAPHICTag xgtag=new XMLGRAPHICTag(tag,sectionTag[tagLevel-1].index,Query);
                  Query.addPar("fenmero.XMLNAME","XMLGRAPHIC");
                  Query.addPar("fenmero.LAYOUT",xgtag.getName().ToLower());
                }
                else if (tag.ToUpper().StartsWith("<BROWSER ") && pb_ifok[If_Level])
                {
                  // Stores the tag in a session table keyed by the session's BROWSER value for
                  // later lookup by XMLBLOCK in parsePage.
                  BROWSERTag btag=new BROWSERTag(tag);
                  btag.m_browser = (string)HttpContext.Current.Session["BROWSER"];
                  btag.m_OS = (string)HttpContext.Current.Session["OS"];
                  Hashtable htable=(Hashtable)HttpContext.Current.Session["browsertags"];
                  if (htable == null)
                  {
                    htable=new Hashtable(5);
                    HttpContext.Current.Session["browsertags"]=htable;
                  }
                  // Hashtable.Add throws on a key already present, so a second BROWSER tag for the
                  // same browser in one session is logged and not stored.
                  htable.Add(btag.m_browser,btag);
                }
                else if (tag.ToUpper().StartsWith("<INPUT ") && tagLevel > 0 && pb_ifok[If_Level])
                {
                  INPUTTag itag=new INPUTTag(tag,sectionTag[tagLevel-1].index);
                  // Hidden inputs bound to a data field, or inputs whose value is a data field,
                  // request their named field.
                  if ((itag.isHidden() && itag.isDatafield()) || itag.isValueDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.sname(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  else if ("$12214".Equals(itag.sname()))
                  {
                    // The input named exactly "$12214" is requested even when it is not marked as
                    // a data field.
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.sname(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  // A src data field is requested separately only when it differs from the input's
                  // own name, avoiding the same field twice.
                  if (itag.isSrcDatafield() && !itag.srcDataField().Equals(itag.sname()))
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.srcDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                }
                else if (tag.ToUpper().StartsWith("<IMG ") && tagLevel > 0 && pb_ifok[If_Level])
                {
                  IMGTag itag=new IMGTag(tag);
                  if (itag.isSrcDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.srcDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  if (itag.isAltDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.altDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                  if (itag.isTitleDatafield())
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",itag.titleDataField(),sectionTag[tagLevel-1].getreadrecords());
                  }
                }
                else if (tag.ToUpper().StartsWith("</RECORD") && pb_ifok[If_Level])
                {
                  // RECORDEND also moves the start index, so fields after the record body are
                  // checked from the new position.
                  Query.addPar("fenmero.RECORDEND","1");
                  sectionTag[tagLevel-1].setreadrecords(Query.getParCount());
                }
                else if (tag.ToUpper().StartsWith("</SECTION") && (tagLevel > 0) && pb_ifok[If_Level])
                {
                  // Pop first so tagLevel indexes the section being closed.
                  tagLevel--;
                  Query.addPar("fenmero.SECTIONEND",sectionTag[tagLevel].sName);
                }
                else if (tag.ToUpper().StartsWith("<OPTION ") || tag.ToUpper().StartsWith("<SELECT ")
                   || tag.ToUpper().StartsWith("<FRAME ")  || tag.ToUpper().StartsWith("<PARAM ")
                   || tag.ToUpper().StartsWith("<FRAMESET ") )
                {
                  if (tagLevel > 0 && pb_ifok[If_Level])
                  {
                    // In scan mode these tag objects get Query and no reply; toQuery adds the
                    // fields they reference.
                    GenericTag gt=new GenericTag(bWml,tag,Query,null,0,sectionTag[tagLevel-1].getreadrecords());
                    gt.toQuery();
                  }
                }
                else if (tag.ToUpper().StartsWith("<A ") || tag.ToUpper().StartsWith("<TEXTAREA ") || tag.ToUpper().StartsWith("<FORM "))
                {
                  if (tagLevel > 0 && pb_ifok[If_Level])
                  {
                    // Only tags whose hasData reports referenced data add anything to the query.
                    HREFTag ht=new HREFTag(bWml, tag, Query, null, 0,sectionTag[tagLevel - 1].getreadrecords());
                    if (ht.hasData()) //Skip unless href=... or onClick=...
                      ht.toQuery();
                  }
                }
                else if (tag.ToUpper().StartsWith("<DIV ") || tag.ToUpper().StartsWith("<SPAN "))
                {
                  if (tagLevel > 0 && pb_ifok[If_Level])
                  {
                    DIVTag ht=new DIVTag(bWml, tag, Query, null, 0,sectionTag[tagLevel - 1].getreadrecords());
                    if (ht.hasData()) //Skip unless href=... or onClick=...
                      ht.toQuery();
                  }
                }
                else if (tag.ToUpper().StartsWith("<META ") && tagLevel > 0  && pb_ifok[If_Level])
                {
                  METATag ht=new METATag(bWml, tag, Query, null, 0,sectionTag[tagLevel - 1].getreadrecords());
                  if (ht.hasData()) //Skip unless href=... or onClick=...
                    ht.toQuery();
                }
              }
              else if (c == '[')
              {
                // "[$AB:d2]" yields "$AB" (text between '[' and ':'), and "[$AB]" yields "$AB"
                // (brackets removed); language tags "['...']" need nothing in this pass.
                tag = scanTagBracket(iFirst,instring);
                if (tag.StartsWith("[$") && tagLevel > 0)
                {
                  if (tag.IndexOf(":") != -1 && pb_ifok[If_Level])
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",tag.Substring(1,tag.IndexOf(":")-1),sectionTag[tagLevel-1].getreadrecords());
                  }
                  else if(pb_ifok[If_Level])
                  {
                    Query.addParNoDuplDataFromIx("fenmero.RETFIELD",tag.Substring(1,tag.Length-2),sectionTag[tagLevel-1].getreadrecords());
                  }
                }
              }
              else
              {
                // scanTagField returns the name without its first character, so the key is rebuilt
                // as "$" + iFirst + rest.
                tag = scanTagField(iFirst,instring);
                if (tagLevel > 0 && pb_ifok[If_Level])
                {
                  Query.addParNoDuplDataFromIx("fenmero.RETFIELD",sDI+(char)iFirst+tag,sectionTag[tagLevel-1].getreadrecords());
                }
              }
            }
            catch (Exception e)
            {
              udn_fenvodex.uLog.Log("taggen=" + tag + " " + e.Message);
            }
          }
        }
      }
      // Scan failures are handled per tag above, so the caller sees false only from ScanHtmlFile
      // when loading fails.
      return true;
    }

    /// <summary>
    /// Writes the processed template to m_out through Print; returns true after the whole input is
    /// consumed or false when an exception stops processing, in which case output already written
    /// stays written.
    /// </summary>
    public bool parsePage(string sURL, string sRoot, FenbezoReply Reply, Unistring instring, string sFenmeroStatus, bool bUseDynacount)
    {
      int c, iFirst;
      string tag="";
      try
      {
        Hashtable hLang=null;
        // The language table is optional; without it ['...'] tags print their own text and no
        // charset is inserted.
        if (HttpContext.Current.Session["hLang"] != null && !HttpContext.Current.Session["hLang"].Equals(""))
        {
          hLang=(Hashtable)HttpContext.Current.Session["hLang"];
        }
        // Set once a charset has been written, so only the first META with charset= is rewritten
        // and </HEAD> adds a META only when none was.
        bool bcharset=false;
        string tt;
        while((c=instring.read()) != -1)
        {
          // Characters other than '<', '$' and '[' are copied straight through Print.
          if (c == '<' || c == iDI || c == '[') //36=$  60=<
          {
            iFirst = instring.read(); //32 = ' '
            // A marker followed by a space is printed back with the space at the end of the loop.
            if (iFirst != 32)
            {
              if (bWml)
              {
                // In WML mode "$(" is printed unchanged rather than treated as a field.
                if (c == iDI && iFirst == '(')
                {
                  Print((char)c);
                  Print((char)iFirst);
                  continue;
                }
                if (c == iDI && iFirst == iDI) //Hopp över wml/wmlscript
                {
                  iFirst = instring.read();
                }
              }
              if (c == '<')
              {
                // scanTag returns the complete tag including nested <...> pairs such as embedded
                // <sess.X> references.
                tag = scanTag(iFirst,instring);
                if (ifLevel > 0)
                {
                  bIfelseOK[ifLevel] = ifTag[ifLevel-1].UseSection();
                }
                else
                {
                  bIfelseOK[ifLevel] = true;
                }
                // Language tags embedded in any tag, e.g. value="['Save']", are replaced before
                // the tag is classified.
                tag=scanAndReplaceLangTag(tag,hLang);
                // The order of these branches decides which handler wins: META with charset is
                // handled before other META tags, and a final fallback prints any unmatched tag.
                if (tag.ToUpper().StartsWith("<WML") && bIfelseOK[ifLevel])
                {
                  Print(tag);
                }
                else if (tag.StartsWith("<sess.") && bIfelseOK[ifLevel])
                {
                  int pos1=tag.IndexOf(".");
                  int l=tag.Length;
                  // For "<sess.USER>": pos1 is 5 and the length is 11, so Substring(6, 4) gives
                  // "USER"; an unset session value prints nothing.
                  string skey=tag.Substring(pos1+1,l-(pos1+2));
                  string sval=(string)HttpContext.Current.Session[skey];
                  if (sval != null)
                  {
                    Print(sval);
                  }
                }
                else if (tag.ToUpper().StartsWith("<SCRIPT") && bIfelseOK[ifLevel])
                {
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    // Replaces every <sess.KEY> reference inside the tag with its session value.
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  Print(tag);
                }
                else if (tag.ToUpper().StartsWith("<HEAD") && bIfelseOK[ifLevel])
                {
                  // Only the first "[p]" in the tag is replaced.
                  tag=GenericReplace(tag,"[p]",m_sPar);
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  Print(tag);
                  // HTML output adds a BASE element right after the HEAD tag so relative links
                  // resolve against the application root.
                  if (!bWml)
                  {
                    string abs;
                    if (m_bSSL)
                    {
                      abs = "https://";
                    }
                    else
                    {
                      abs = "http://";
                    }
                    Print("<BASE HREF=\""+abs+sURL.Replace("//","/")+sRoot.Replace("\\","/")+"\" />\n");
                    // sys_stat templates load a language script named after the session's LANG,
                    // falling back to uj_ln_sv.js when it is unset.
                    if (m_sHtmlTemplate.ToLower().StartsWith("sys_stat"))
                    {
                      string language = (string)HttpContext.Current.Session["LANG"];
                      if (language == null)
                      {
                        Print("<script src=\"script/uj_ln_sv.js\"></script>\n");
                      }
                      else
                      {
                        Print("<script src=\"script/uj_ln_"+language+".js\"></script>\n");
                      }
                    }
                    if (m_sHtmlTemplate.ToLower().EndsWith("tree")
                        || m_sHtmlTemplate.ToLower().EndsWith("tree.htm")
                        || m_sHtmlTemplate.ToLower().EndsWith("tree2.htm")
                        || m_sHtmlTemplate.ToLower().EndsWith("tree.html")
                        || m_sHtmlTemplate.ToLower().EndsWith("js")
                        || m_sHtmlTemplate.ToLower().EndsWith("js.htm")
                        || m_sHtmlTemplate.ToLower().EndsWith("js.html")
                        )
                    {
                      Print("<script language=\"JavaScript\">\n");
                      // Drops the last character of sRoot and appends "/": "web\\" gives "web/";
                      // sRoot must not be empty here, since Substring(0,-1) throws and ends the
                      // parse through the outer catch.
                      Print("var root=\""+sRoot.Substring(0,sRoot.Length-1)+"/\";\n");
                      Print("</script>\n");
                    }
                  }
                }
                else if (tag.ToUpper().StartsWith("<BODY") && bIfelseOK[ifLevel])
                {
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  Print(tag);
                }
                else if (tag.ToUpper().StartsWith("</BODY") && bIfelseOK[ifLevel]) //Add servlet-output at end
                {
                  // Status "0" on a non-sys_stat template keeps the closing tag; anything else
                  // replaces it with a showSys_STAT call followed by a lower-case </body>.
                  if (sFenmeroStatus.Equals("0") && !m_sHtmlTemplate.ToLower().StartsWith("sys_stat"))
                  {
                    Print(tag);
                  }
                  else
                  {
                    // ERRET is shown once: it is removed from the session after being read, and an
                    // absent value is passed as an empty string.
                    string sy = (string)HttpContext.Current.Session["ERRET"];
                    if (sy == null)
                    {
                      sy = "";
                    }
                    else
                    {
                      HttpContext.Current.Session.Remove("ERRET");
                    }
                    Print("<script>showSys_STAT('"+sFenmeroStatus+"','"+m_sPar+"','"+sRoot+"','"+sy+"','"+udn_fenvodex.m_iSessionTimeout+"');</script>");
                    Print("</body>");
                  }
                }
                else if (tag.ToUpper().StartsWith("<META ") && bIfelseOK[ifLevel] && !bcharset && hLang!=null)
                {
                  // The charset value runs from after "charset=" to the next double quote, or an
                  // apostrophe when there is none, and is replaced by the language table's
                  // charset.
                  int iPos=tag.ToLower().IndexOf("charset=");
                  if (iPos != -1)
                  {
                    int iPos2=tag.IndexOf("\"",iPos);
                    if (iPos2 == -1)
                    {
                      iPos2=tag.IndexOf("'",iPos);
                    }
                    // Set even when the table has no charset or no closing quote is found, so the
                    // tag is then printed unchanged and </HEAD> inserts nothing.
                    bcharset=true;
                    tt=(string)hLang["charset"];
                    if (tt!=null && iPos2 != -1)
                    {
                      // Example: ...charset=iso-8859-1"> with a table charset of utf-8 becomes
                      // ...charset=utf-8">.
                      tag=tag.Substring(0,iPos+8)+tt+tag.Substring(iPos2);
                    }
                  }
                  Print(tag);
                }
                else if (tag.ToUpper().StartsWith("<META "))
                {
                  tag=GenericReplace(tag,"[p]",m_sPar);
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  if (tagLevel > 0)
                  {
                    // Inside a section the META tag is rendered against the innermost section's
                    // current record when it references data.
                    METATag ht=new METATag(bWml,tag,null,Reply,sectionTag[tagLevel-1].index,0);
                    if (ht.hasData())
                    {
                      Print(ht.ToString());
                    }
                    else
                    {
                      Print(tag);
                    }
                  }
                  else
                  {
                    Print(tag);
                  }
                }
                else if (tag.ToUpper().StartsWith("</HEAD"))
                {
                  // When no META carried a charset but the language table has one, a Content-Type
                  // META is inserted just before </HEAD>.
                  if (bIfelseOK[ifLevel] && !bcharset && hLang!=null)
                  {
                    tt=(string)hLang["charset"];
                    if (tt!=null)
                    {
                      Print("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html;CHARSET="+tt+"\">\r\n");
                      bcharset=true;
                    }
                  }
                  Print(tag);
                }
                else if (tag.ToUpper().StartsWith("<SECTION ") && bIfelseOK[ifLevel])
                {
                  //CreateSection
                  sectionTag[tagLevel] = new SECTIONTag(tag);
                  // Positions the reply on this section's data; later findinRecord calls read from
                  // it until </SECTION>.
                  Reply.find_SectionInit(sectionTag[tagLevel].sName);
                  // A command starting with "treeview" followed by more text builds a menu tree
                  // from all records of the section; plain "treeview" builds nothing.
                  if (sectionTag[tagLevel].sCommand.ToLower().StartsWith("treeview"))
                  {
                    string method=sectionTag[tagLevel].sCommand.ToLower();
                    if (!method.Equals("treeview")) //x-länk ingen metod för db.
                    {
                      udn_fenvodex.uLog.Log("D","Bygger träd");
                      MenuTree mt=new MenuTree();
                      int recant=Reply.getSectionRecordCount();
                      mt.MenuItemsInit(recant);
                      sectionTag[tagLevel].index=1;
                      // Each record supplies level $LE, type $TY, value $VA and text $TX; records
                      // are numbered from 1, so the loop leaves index at record count + 1.
                      while (sectionTag[tagLevel].index <= recant)
                      {
                        int level=Convert.ToInt32(Reply.findinRecord("$LE",sectionTag[tagLevel].index));
                        int type=Convert.ToInt32(Reply.findinRecord("$TY",sectionTag[tagLevel].index));
                        string value=Reply.findinRecord("$VA",sectionTag[tagLevel].index);
                        string text=Reply.findinRecord("$TX",sectionTag[tagLevel].index);
                        udn_fenvodex.uLog.Log("D",""+sectionTag[tagLevel].index+" LE="+level+" TY="+type+" VA="+value+" TX"+text);
                        mt.MenuItemAdd(level,type,value,text);
                        sectionTag[tagLevel].index+=1;
                      }
                      Print(mt.Build(method,sRoot)); // logiskt träd
                      // A section key of "1" also prints a sorted word list after the tree.
                      if (sectionTag[tagLevel].sKey != null && sectionTag[tagLevel].sKey.Equals("1"))
                      {
                        mt.MenuItemsSort();
                        Print(mt.BuildWordlist()); // wordlist
                      }
                    }
                  }
                  // With dynamic counting, the session's dyncnt_count overrides the section count
                  // when dyncnt_sect names this section; the value must be numeric for
                  // Convert.ToInt32.
                  if (bUseDynacount)
                  {
                    string dync = (string)HttpContext.Current.Session["dyncnt_sect"];
                    if (dync != null && dync.Equals(sectionTag[tagLevel].sName))
                    {
                      string dynval = (string)HttpContext.Current.Session["dyncnt_count"];
                      sectionTag[tagLevel].count=Convert.ToInt32(dynval);
                    }
                  }
                  if (m_sHtmlTemplate.Equals("h_ix8.htm"))
                  {
                    udn_fenvodex.uLog.Log("4");
                  }
                  // The section's read-record value comes from the fenmero.COUNT field of reply
                  // record 0.
                  sectionTag[tagLevel].setreadrecords(Reply.findinRecord("fenmero.COUNT",0));
                  tagLevel++;
                  if (m_sHtmlTemplate.Equals("h_ix8.htm"))
                  {
                    udn_fenvodex.uLog.Log("5");
                  }
                }
                else if (tag.ToUpper().StartsWith("<RECORD ") && tagLevel > 0 && bIfelseOK[ifLevel])
                {
                  // A count of -1 repeats the body for every record in the reply; a positive count
                  // caps the repetitions.
                  if (sectionTag[tagLevel-1].count > 0 || sectionTag[tagLevel-1].count == -1)
                  {
                    sectionTag[tagLevel-1].index=1;
                    // Marks the input position under this section's depth; </RECORD> calls reset
                    // with the same depth to read the record body again.
                    instring.mark(tagLevel-1);
                  }
                }
                else if (tag.ToUpper().StartsWith("<XMLBLOCK") && bIfelseOK[ifLevel])
                {
                  string xmlBlock="";
                  BROWSERTag btag;
                  Hashtable htable=(Hashtable)HttpContext.Current.Session["browsertags"];
                  if (htable != null)
                  {
                    btag=(BROWSERTag)htable[(string)HttpContext.Current.Session["BROWSER"]];
                  }
                  else
                  {
                    btag=new BROWSERTag();
                    btag.m_browser = (string)HttpContext.Current.Session["BROWSER"];
                    btag.m_OS = (string)HttpContext.Current.Session["OS"];
                  }
                  LDProcessor lp=new LDProcessor(HttpContext.Current.Session.SessionID,m_bSSL);
                  Print(xmlBlock);
                }
                else if (tag.ToUpper().StartsWith("<XMLGRAPHIC ") && bIfelseOK[ifLevel])
                {
                  LDProcessor lp=new LDProcessor(HttpContext.Current.Session.SessionID,m_bSSL);
                }
                else if (tag.ToUpper().StartsWith("<INPUT ") && tagLevel > 0 && bIfelseOK[ifLevel])
                {
                  tag=GenericReplace(tag,"[p]",m_sPar);
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  // The INPUT tag is built for the innermost section's current record index.
                  INPUTTag itag=new INPUTTag(tag,sectionTag[tagLevel-1].index);
                  // Checkboxes take their value from the record only when their value attribute
                  // names a data field; other inputs when their name does.
                  if (itag.stype().ToLower().Equals("checkbox"))
                  {
                    if (itag.isValueDatafield())
                    {
                      itag.setvalue(Reply.findinRecord(itag.sname(),sectionTag[tagLevel-1].index));
                    }
                  }
                  else  if (itag.isDatafield())
                  {
                    itag.setvalue(Reply.findinRecord(itag.sname(),sectionTag[tagLevel-1].index));
                  }
                  if (itag.isSrcDatafield())
                  {
                    itag.setSrcDataValue(Reply.findinRecord(itag.srcDataField(),sectionTag[tagLevel-1].index));
                  }
                  // Output uses ToString2 on the INPUT tag, which renders the values set above.
                  Print(itag.ToString2());
                }
                else if (tag.ToUpper().StartsWith("<IMG ") && tagLevel > 0 && bIfelseOK[ifLevel])
                {
                  tag=GenericReplace(tag,"[p]",m_sPar);
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  // Alt, title and src attributes that name data fields are filled from the
                  // current record before output.
                  IMGTag im_tag=new IMGTag(tag);
                  if (im_tag.isAltDatafield())
                  {
                    im_tag.setAltDataValue(Reply.findinRecord(im_tag.altDataField(),sectionTag[tagLevel-1].index));
                  }
                  if (im_tag.isTitleDatafield())
                  {
                    im_tag.setTitleDataValue(Reply.findinRecord(im_tag.titleDataField(),sectionTag[tagLevel-1].index));
                  }
                  if (im_tag.isSrcDatafield())
                  {
                    im_tag.setSrcDataValue(Reply.findinRecord(im_tag.srcDataField(),sectionTag[tagLevel-1].index));
                  }
                  Print(im_tag.toString2());
                }
                else if (tag.ToUpper().StartsWith("<RECIX>"))
                {
                  // Prints the innermost section's current record number; needs an open section.
                  Print(Convert.ToString(sectionTag[tagLevel-1].index));
                }
                else if (tag.ToUpper().StartsWith("<TIMESTAMP>"))
                {
                  DateTime dt=DateTime.Now;
                  // Prints the server's current time of day.
                  Print(Convert.ToString(dt.TimeOfDay));
                }
                else if (tag.ToUpper().StartsWith("<IF "))
                {
                  // Outside any section the condition is evaluated against record index 0 and a
                  // read-record value of 0.
                  int ht_index = tagLevel>0?(sectionTag[tagLevel-1].index):0;
                  // A nested IF is active only when its parent branch is, so the parent's
                  // UseSection is passed in.
                  ifTag[ifLevel] = new IFTag(tag, Reply, ht_index, tagLevel>0?sectionTag[tagLevel-1].getreadrecords():0, (ifLevel>0)?ifTag[ifLevel-1].UseSection():true, HttpContext.Current);
                  ifLevel++;
                }
                else if (tag.ToUpper().StartsWith("<ELSEIF ") && ifLevel > 0)
                {
                  int ht_index=tagLevel>0?(sectionTag[tagLevel-1].index):0;
                  ifTag[ifLevel-1].ELIFTag(tag, Reply, ht_index,tagLevel>0?sectionTag[tagLevel-1].getreadrecords():0, HttpContext.Current);
                }
                else if (tag.ToUpper().StartsWith("<ELSE") && ifLevel > 0)
                {
                  // "<ELSE" also matches "<ELSEIF" without a following space, since the ELSEIF
                  // branch above requires the space.
                  ifTag[ifLevel-1].ELSETag();
                }
                else if ((tag.ToUpper().StartsWith("<ENDIF") || tag.ToUpper().StartsWith("</IF")) && ifLevel > 0)
                {
                  ifLevel--;
                }
                else if (tag.ToUpper().StartsWith("</RECORD") && tagLevel > 0 && bIfelseOK[ifLevel])
                {
                  // Example: count 3 with 5 reply records repeats the body for indexes 1, 2 and 3;
                  // at index 3 the test 3 < 3 fails and index is set to 0, so processing continues
                  // after </RECORD>.
                  if (sectionTag[tagLevel-1].count > 0 || sectionTag[tagLevel-1].count == -1)
                  {
                    if (sectionTag[tagLevel-1].index < sectionTag[tagLevel-1].count || sectionTag[tagLevel-1].count == -1)
                    {
                      // The reply's own record count also stops the loop: count -1 with 2 records
                      // runs indexes 1 and 2, then stops.
                      if (sectionTag[tagLevel-1].index < Reply.getSectionRecordCount())
                      {
                        sectionTag[tagLevel-1].index++;
                        // Rewinds to the position marked at this section's RECORD tag so the body
                        // is processed again for the next record.
                        instring.reset(tagLevel-1);
                      }
                      else
                      {
                        sectionTag[tagLevel-1].index=0;
                      }
                    }
                    else
                    {
                      sectionTag[tagLevel-1].index=0;
                    }
                  }
                }
                else if (tag.ToUpper().StartsWith("</SECTION") && tagLevel > 0 && bIfelseOK[ifLevel])
                {
                  // Closing a nested section puts the reply back on the parent section so fields
                  // after it read the parent's records.
                  tagLevel--;
                  if (tagLevel > 0)
                  {
                    Reply.find_SectionInit(sectionTag[tagLevel-1].sName);
                  }
                }
                else if (tag.ToUpper().StartsWith("<SELECT ") || tag.ToUpper().StartsWith("<OPTION ")
                    || tag.ToUpper().StartsWith("<FRAME ")  || tag.ToUpper().StartsWith("<PARAM ")
                    || tag.ToUpper().StartsWith("<FRAMESET "))
                {
                  if (tagLevel > 0 && bIfelseOK[ifLevel])
                  {
                    int pos1=tag.IndexOf("<sess.");
                    if (pos1 != -1)
                    {
                      tag=getSessionVariables(tag,pos1,Reply);
                    }
                    // In parse mode these tag objects get the reply and record index instead of a
                    // query; replace returns the rendered tag.
                    GenericTag ht = new GenericTag(bWml, tag, null, Reply, sectionTag[tagLevel-1].index,0);
                    Print(ht.replace());
                  }
                }
                else if (tag.ToUpper().StartsWith("<A ") || tag.ToUpper().StartsWith("<TEXTAREA ") || tag.ToUpper().StartsWith("<FORM "))
                {
                  if (tagLevel > 0 && bIfelseOK[ifLevel])
                  {
                    tag=GenericReplace(tag,"[p]",m_sPar);
                    int pos1=tag.IndexOf("<sess.");
                    if (pos1 != -1)
                    {
                      tag=getSessionVariables(tag,pos1,Reply);
                    }
                    // Tags without data references are printed as read, after the "[p]" and
                    // session substitution above.
                    HREFTag ht = new HREFTag(bWml, tag, null, Reply, sectionTag[tagLevel-1].index,0);
                    if (ht.hasData()) //Skip unless href=... or onClick=...
                    {
                      Print(ht.ToString());
                    }
                    else
                    {
                      Print(tag);
                    }
                  }
                }
                else if (tag.ToUpper().StartsWith("<DIV ") || tag.ToUpper().StartsWith("<SPAN "))
                {
                  if (tagLevel > 0 && bIfelseOK[ifLevel])
                  {
                    tag=GenericReplace(tag,"[p]",m_sPar);
                    int pos1=tag.IndexOf("<sess.");
                    if (pos1 != -1)
                    {
                      tag=getSessionVariables(tag,pos1,Reply);
                    }
                    DIVTag ht = new DIVTag(bWml, tag, null, Reply, sectionTag[tagLevel-1].index,0);
                    if (ht.hasData()) //Skip unless href=... or onClick=...
                    {
                      Print(ht.ToString());
                    }
                    else
                    {
                      Print(tag);
                    }
                  }
                }
                else if (tag.ToUpper().StartsWith("<!--") && bIfelseOK[ifLevel])
                {
                  // Comments may carry <sess.KEY> references, which are substituted like in other
                  // tags.
                  int pos1=tag.IndexOf("<sess.");
                  if (pos1 != -1)
                  {
                    tag=getSessionVariables(tag,pos1,Reply);
                  }
                  Print(tag);
                }
                else if (bIfelseOK[ifLevel] && !tag.ToUpper().StartsWith("<BROWSER"))
                {
                  // Any other tag is printed as is in an active branch; BROWSER tags are never
                  // printed because scanPage already recorded them.
                  Print(tag);
                }
              }
              else if (c == '[')  //Sista delen av parsningen
              {
                // scanTagBracket returns the complete expression including nested [...] pairs.
                tag = scanTagBracket(iFirst,instring);
                // "['text']" or "['text':key]" is replaced from the language table.
                if (tag.StartsWith("['"))
                {
                  Print(replaceLangTag(tag,hLang));
                }
                else if (tag.StartsWith("[$"))
                {
                  if (tagLevel > 0)
                  {
                    // Inside a section "[$AB]" prints the record value of "$AB", and a ':' suffix
                    // lists formatting methods; outside a section the text is printed literally.
                    int ipos=tag.IndexOf(":");
                    if (ipos != -1)
                    {
                      int last=ipos;
                      ArrayList amethods=new ArrayList(4);
                      // Splits the suffix into tokens made of one character followed by any digits
                      // or dots: "[$AM:d2.1u]" gives "d2.1" and "u", applied by formatVariable to
                      // the value of "$AM".
                      for (int i=ipos+1; i < tag.Length-1; i++)
                      {
                        if (i < tag.Length-2)
                        {
                          if (Char.IsDigit(tag[i+1]) || tag[i+1]=='.')
                          {
                            continue;
                          }
                        }
                        amethods.Add(tag.Substring(last+1, i+1-(last+1)));
                        last=i;
                      }
                      // The field name is the text between '[' and ':', so "[$AM:d2.1u]" reads
                      // "$AM".
                      Print(Reply.formatVariable(Reply.findinRecord(tag.Substring(1,ipos-1),sectionTag[tagLevel-1].index),amethods));
                    }
                    else
                    {
                      Print(Reply.findinRecord(tag.Substring(1,tag.Length-2),sectionTag[tagLevel-1].index));
                    }
                  }
                  else
                    Print(tag);
                }
                else if (tag.StartsWith("[<sess."))
                {
                  if (tagLevel > 0)
                  {
                    // "[<sess.KEY>]" and "[<sess.KEY>:methods]" print the session value, formatted
                    // when methods follow; nothing is printed when the session value is unset.
                    int ipos=tag.IndexOf(":");
                    if (ipos != -1)
                    {
                      int last=ipos;
                      ArrayList amethods=new ArrayList(4);
                      for (int i=ipos+1; i < tag.Length-1; i++)
                      {
                        if (i < tag.Length-2)
                        {
                          if (Char.IsDigit(tag[i+1]) || tag[i+1]=='.')
                          {
                            continue;
                          }
                        }
                        amethods.Add(tag.Substring(last+1, i+1-(last+1)));
                        last=i;
                      }
                      // The key runs from after the first '.' to before the '>' that precedes ':':
                      // in "[<sess.USER>:u]" the colon is at 12, so Substring(7, 4) gives "USER".
                      string s=(string)HttpContext.Current.Session[tag.Substring(tag.IndexOf(".")+1,(ipos-1)-(tag.IndexOf(".")+1))];
                      if (s != null)
                      {
                        Print(Reply.formatVariable(s,amethods));
                      }
                    }
                    else
                    {
                      // Without a suffix the last two characters ">]" are dropped: "[<sess.USER>]"
                      // gives "USER".
                      string s=(string)HttpContext.Current.Session[tag.Substring(tag.IndexOf(".")+1,(tag.Length-2)-(tag.IndexOf(".")+1))];
                      if (s != null)
                      {
                        Print(s);
                      }
                    }
                  }
                  else
                    Print(tag);
                }
                else
                {
                  Print(tag);
                }
              }
              else
              {
                // Field names end at the first character UniDnr.CharOK rejects; that character is
                // pushed back unless it is a double quote.
                tag = scanTagField(iFirst,instring);
                if (tagLevel > 0)
                {
                  // Rebuilds the full field name, since scanTagField omits its first character.
                  string s=""+(char)iFirst+tag;
                  // These three names print fixed English text when the session LANG is "en" and
                  // the record value otherwise.
                  if ("MESS_1".Equals(s) || "RUB_6".Equals(s) || "RUB_7".Equals(s))
                  {
                    string lang=(string)HttpContext.Current.Session["LANG"];
                    if (lang != null && lang.Equals("en"))
                    {
                      if (s.Equals("MESS_1"))
                      {
                        Print("This is not your total amount, there are more currencies.");
                      }
                      else if (s.Equals("RUB_6"))
                      {
                        Print("Credit");
                      }
                      else if (s.Equals("RUB_7"))
                      {
                        Print("Dispute");
                      }
                    }
                    else
                    {
                      Print(Reply.findinRecord("$"+s,sectionTag[tagLevel-1].index));
                    }
                  }
                  else
                  {
                    // Fields are looked up with the "$" prefix in the innermost section's current
                    // record.
                    Print(Reply.findinRecord("$" + (char)iFirst + tag,sectionTag[tagLevel-1].index));
                  }
                }
                else
                {
                  // Outside any section the field is printed back literally.
                  Print("$" + (char)iFirst + tag);
                }
              }
            }
            else
            {
              // Restores the marker and the space that followed it.
              Print("" + (char)c + " ");
            }
          }
          else
          {
            Print((char)c);
          }
        } //while
        // Runs only after the whole template was processed, not when an exception ends the parse.
        HttpContext.Current.Session.Remove("dyncnt_use");
        return true;
      }
      catch (Exception e)
      {
        // Logs the tag being handled along with the stack trace.
        udn_fenvodex.uLog.Log("S","UParse.parsePage Exception taggen:"+tag+" Message:"+e.Message + " Stack trace:" + e.StackTrace);
      }
      return false;
    }

    // First char after '<' (I.E. '<IMG ' c = 'I', '</BODY>' c = '/' )
    private string scanTag(int c, Unistring instring)
    {
      // Counts '<' and '>' so nested tags stay inside one result: for <INPUT value="<sess.NAME>">
      // the depth goes 1, 2, 1, 0 and stops at the final '>'. At end of input the partial tag is
      // returned.
      int inPar = 1;
      StringBuilder buf = new StringBuilder(255);
      buf.Append('<');
      buf.Append((char)c);
      while((c=instring.read()) != -1)
      {
        buf.Append((char)c);
        if (c == '<')
          inPar++;
        if (c == '>')
        {
          inPar--;
          if (inPar == 0)
          {
            break;
          }
        }
      }
      return buf.ToString();
    }

    private string scanTagField(int c ,Unistring instring)
    {
      // The char converts to int here, so this selects the capacity constructor and the buffer
      // starts empty; callers add the first character themselves.
      StringBuilder buf=new StringBuilder((char)c);
      // Becomes 34 once a double quote is read, so a rejected closing quote is consumed instead of
      // pushed back.
      int first=0;
      while((c=instring.read()) != -1)
      {
        if (first == 0)
        {
          if (c == 34) // "
          {
            first=c;
          }
        }
        // The field ends at the first character CharOK rejects.
        if (!UniDnr.CharOK((char)c))
        {
          if (c == first)
          {
            break;
          }
          else
          {
            // Pushes the terminator back so the main loop sees it, e.g. a '<' or '[' directly
            // after a field.
            instring.unread();
            break;
          }
        }
        buf.Append((char)c);
      }
      return buf.ToString();
    }

    // First char after '[' (I.E. '[IMG ' c = 'I')
    private string scanTagBracket(int c, Unistring instring)
    {
      // Same depth counting as scanTag but for '[' and ']', so "['a [$X] b']" is returned whole.
      int inPar = 1;
      StringBuilder buf = new StringBuilder("[");
      buf.Append((char)c);
      while((c=instring.read()) != -1)
      {
        buf.Append((char)c);
        if (c == '[')
          inPar++;
        if (c == ']')
        {
          inPar--;
          if (inPar == 0)
          {
            break;
          }
        }
      }
      return buf.ToString();
    }


    // ----------- utility to fix server-side tags <!--[p]-->
    private string GenericReplace(string tag, string sFind, string sReplace)
    {
      // Replaces only the first occurrence of sFind; a tag without it is returned unchanged.
      int iPos=tag.IndexOf(sFind);
      if (iPos < 0)
        return tag;
      StringBuilder tagBuffer=new StringBuilder(tag.Length+sReplace.Length);
      tagBuffer.Append(tag.Substring(0,iPos));
      tagBuffer.Append(sReplace);
      tagBuffer.Append(tag.Substring(iPos + sFind.Length));
      return tagBuffer.ToString();
    }

    /// <summary>
    /// Rebuilds tag with each &lt;sess.KEY&gt; starting at iPos or later replaced by the session
    /// value, or by nothing when unset. A reference directly preceded by '[' is the bracket form
    /// "[&lt;sess.KEY&gt;]" or "[&lt;sess.KEY&gt;:methods]": the brackets are dropped and the
    /// methods applied through formatVariable. Example: &lt;A href="x?u=&lt;sess.USER&gt;"&gt; with
    /// USER "bob" gives &lt;A href="x?u=bob"&gt;.
    /// </summary>
    private string getSessionVariables(string tag, int iPos, FenbezoReply Reply)
    {
      StringBuilder tagBuffer=new StringBuilder(tag.Length+10);
      string s=null;
      bool blocal;
      int last2 = -1;
      int last = -1;
      while (iPos != -1)
      {
        // iPos must be at least 1, which holds because every caller's tag begins with '<' before
        // any <sess. reference.
        blocal = tag[iPos-1] == '[';
        if (blocal)
        {
          // Copies text up to the reference, leaving out the '[' of the bracket form.
          tagBuffer.Append(tag.Substring(last+1,(iPos-1)-(last+1)));
        }
        else
        {
          tagBuffer.Append(tag.Substring(last+1,iPos-(last+1)));
        }
        // The key runs from after the six characters of "<sess." to the next '>'.
        last=tag.IndexOf(">",iPos+6);
        if (blocal)
        {
          // For the bracket form, the closing ']' marks where copying resumes.
          last2=tag.IndexOf("]",last);
          if (tag[last+1] == ':')
          {
            int last3=last+1;
            ArrayList amethods=new ArrayList(4);
            // Splits ":d2.1u" into "d2.1" and "u", the same tokenising as for [$field:methods] in
            // parsePage.
            for (int i=last3+1; i < last2; i++)
            {
              if (i < last2-1)
              {
                if (Char.IsDigit(tag[i+1]) || tag[i+1]=='.')
                {
                  continue;
                }
              }
              amethods.Add(tag.Substring(last3+1, i+1-(last3+1)));
              last3=i;
            }
            s=(string)HttpContext.Current.Session[tag.Substring(iPos+6,last-(iPos+6))];
            if (s != null)
            {
              tagBuffer.Append(Reply.formatVariable(s,amethods));
            }
          }
          else
          {
            s=(string)HttpContext.Current.Session[tag.Substring(iPos+6,last-(iPos+6))];
            if (s != null)
            {
              tagBuffer.Append(s);
            }
          }
        }
        else
        {
          s=(string)HttpContext.Current.Session[tag.Substring(iPos+6,last-(iPos+6))];
          if (s != null)
          {
            tagBuffer.Append(s);
          }
        }
        // The next reference is searched after the current '>'; when none remains, the rest of the
        // tag after ']' or '>' is appended.
        iPos=tag.IndexOf("<sess.",last);
        if (iPos == -1)
        {
          if (blocal)
          {
            tagBuffer.Append(tag.Substring(last2+1));
          }
          else
          {
            tagBuffer.Append(tag.Substring(last+1));
          }
        }
        else
        {
          // Bracket references continue copying after their ']' so it does not reappear in the
          // output.
          if (blocal)
          {
            last=last2;
          }
        }
      }
      return tagBuffer.ToString();
    }

    /// <summary>
    /// Resolves "['text']" or "['text':key]" through the language table, looking up key when given
    /// and text otherwise; a missing table or entry yields text. Example: "['Save':btnSave]"
    /// returns the entry for "btnSave", or "Save".
    /// </summary>
    private string replaceLangTag(string tag, Hashtable hLang)
    {
      // Without an apostrophe after the opening "['" the expression is returned unchanged.
      int iPos=tag.LastIndexOf('\'');
      if (iPos > 1)
      {
        string orig=tag.Substring(2,iPos-2);
        if (hLang == null)
        {
          return orig;
        }
        string sQ;
        // Only a ':' after the closing apostrophe introduces a key, so colons inside the text are
        // kept.
        int iPos2=tag.IndexOf(":",iPos);
        if (iPos2 > iPos)
        {
          sQ=tag.Substring(iPos2+1,(tag.Length-1)-(iPos2+1));
        }
        else
        {
          sQ=orig;
        }
        if (hLang.ContainsKey(sQ))
        {
          return hLang[sQ].ToString();
        }
        else
          return orig;
      }
      return tag;
    }

    /// <summary>
    /// Replaces every ['...'] expression inside a tag with its language text and copies the text
    /// between them unchanged; a tag with no "['" is returned as is.
    /// </summary>
    private string scanAndReplaceLangTag(string tag, Hashtable hLang)
    {
      int iCur=0;
      int iPos=0;
      int iPos2=tag.IndexOf("['"); // Hitta en start-tag
      if (iPos2 < 0)
      {
        return tag;
      }
      StringBuilder tagBuffer=new StringBuilder(tag.Length+200);
      // Ends when no further "['" follows (IndexOf returns -1) or no closing ']' is found.
      while (iPos2 >= iPos && iPos >= 0)
      {
        iPos=tag.IndexOf("]",iPos2+2);  //Hitta tagens slut
        int iPosx=iPos;
        // A '[' before the candidate ']' means a nested bracket, so the end moves to the following
        // ']': in "['a [$X] b']" the first ']' closes [$X].
        int iPosy=tag.IndexOf("[",iPos2+2);
        while (iPosy > iPos2 && iPosy < iPosx)
        {
          iPosx=tag.IndexOf("]",iPosx+1);
          if (iPosx > 0)
          {
            iPos=iPosx;
          }
          iPosy=tag.IndexOf("[",iPosx+1);
        }
        // Only complete expressions are replaced; unmatched text is copied by the final Append.
        if (iPos > iPos2)
        {
          tagBuffer.Append(tag.Substring(iCur,iPos2-iCur));
          tagBuffer.Append(replaceLangTag(tag.Substring(iPos2,(iPos+1)-iPos2),hLang));
          iCur=iPos+1;
        }
        iPos2=tag.IndexOf("['",iPos+1); // Hitta nästa start-tag
      }
      tagBuffer.Append(tag.Substring(iCur,tag.Length-iCur));

      return tagBuffer.ToString();
    }

    /// <summary>
    /// Writes only when the innermost IF branch of parsePage is active, so plain text and tags
    /// inside a false branch are all dropped.
    /// </summary>
    private void Print(string sOut)
    {
      bool bOK;
      if (ifLevel > 0)
      {
        bOK=ifTag[ifLevel-1].UseSection();
      }
      else
      {
        bOK=true;
      }
      if (bOK)
      {
        m_out.Write(sOut);
      }
    }

    private void Print(char c)
    {
      bool bOK;
      if (ifLevel > 0)
      {
        bOK=ifTag[ifLevel-1].UseSection();
      }
      else
      {
        bOK=true;
      }
      if (bOK)
      {
        m_out.Write(c);
      }
    }

    /// <summary>
    /// Returns false for every session and layout name, so scanPage adds LAYOUT=get for every XML
    /// section other than xmlgraphic.
    /// </summary>
    public bool hasLayout(String sessionId, String layoutName)
    {
      return false;
    }

     /// <summary>
     /// Reads the stream to its end and decodes it as code page 1252; an estimated length of 0 or
     /// less means 10240.
     /// </summary>
     public static string readEverything(FileStream inStream,int estimatedLength)
     {
       if (estimatedLength <= 0)
         estimatedLength = 10240;
       StringBuilder buffer = new StringBuilder(estimatedLength);
       // Slices are at most 4096 bytes; code page 1252 is single-byte, so decoding each slice on
       // its own never splits a character.
       int sliceLength = Math.Min(estimatedLength,4096);
       byte[] slice = new byte[sliceLength];
       int readLength;
       // Read returns 0 only at end of stream, which ends the loop.
       while((readLength = inStream.Read(slice,0,sliceLength)) > 0)
       {
         if (readLength == 0)
         {
           try {
             System.Threading.Thread.Sleep(100);
           } catch(Exception e) {
             System.Threading.Thread.CurrentThread.Interrupt();
           }
         }
         else
         {
           Encoding cp1252 = Encoding.GetEncoding(1252);
           buffer.Append(cp1252.GetString(slice,0,readLength));
         }
       }
       return buffer.ToString();
     }

     /// <summary>
     /// Same as readEverything for any Stream, used for HTTP responses.
     /// </summary>
     public static string readEverything2(Stream inStream,int estimatedLength)
     {
       if (estimatedLength <= 0)
         estimatedLength = 10240;
       StringBuilder buffer = new StringBuilder(estimatedLength);
       int sliceLength = Math.Min(estimatedLength,4096);
       byte[] slice = new byte[sliceLength];
       int readLength;
       while((readLength = inStream.Read(slice,0,sliceLength)) > 0)
       {
         if (readLength == 0)
         {
           try {
             System.Threading.Thread.Sleep(100);
           } catch(Exception e) {
             System.Threading.Thread.CurrentThread.Interrupt();
           }
         }
         else
         {
           Encoding cp1252 = Encoding.GetEncoding(1252);
           buffer.Append(cp1252.GetString(slice,0,readLength));
         }
       }
       return buffer.ToString();
     }
  }
}
