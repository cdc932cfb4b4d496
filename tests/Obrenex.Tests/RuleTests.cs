/*
 * Exercises the page's reply parsing, template rendering and scanning, field formats, IF
 * conditions, packet building and sending, encryption and session bookkeeping through xUnit facts
 * and theories. The constructor runs before each test: it makes a fresh temporary folder, points
 * the three shared logs at it and installs a fake HttpContext with an in-process session, and
 * Dispose clears that context and deletes the folder. Render writes a template into the folder and
 * returns what the parser writes for a reply. Scan writes a template and returns the request lines
 * it produces. Reply builds parsed replies from packets whose items are split by the character 1.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Xml;
using obrenex;
using Xunit;

namespace Obrenex.Tests
{
    /// <summary>The rules the page's jobs rest on, through the page's own classes.</summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// A new Guid in "N" form (no dashes) gives each test instance its own folder, so template
        /// and log files from one test never meet another's.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "obrenex-rules-" + Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            Directory.CreateDirectory(dir);
            // One UniLog writing log.txt in the test folder goes into the static uLog of all three
            // classes.
            udn_fenvodex.uLog = us_gen.uLog = us_generic.uLog = new UniLog(dir + "/", "log.txt", 0, "");
            // An empty query still gives every test a current context with a session; tests that
            // need posted values call Request again with their own query.
            Request("");
        }

        static void Request(string query)
        {
            // SimpleWorkerRequest fakes a request for udn_fenvodex.aspx under the temp path with
            // the given query string, and its output goes to a StringWriter that nothing reads.
            HttpContext ctx = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "udn_fenvodex.aspx", query, new StringWriter()));
            // The session gets the id S1 and a 20-minute timeout; S1 is also the session id handed
            // to FenbezoReply and XMLLayoutHandler below.
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("S1", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // HttpContext.Current belongs to the calling thread, which is why
            // AnUnclosedLanguageTagStaysAsItIs copies it onto its worker thread.
            HttpContext.Current = ctx;
        }

        public void Dispose()
        {
            // The context is cleared before the folder goes, so a later test on this thread starts
            // without this test's session values.
            HttpContext.Current = null;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Items in reply packets are separated by this control character, not by a printable one.
        /// </summary>
        const char S = (char)1;
        /// <summary>
        /// A result reply (first item "2") with an empty section page and a section items holding
        /// the field $HEAD and three records. Pear has price 0 and stock 0, and plum has an empty
        /// stock; the IF, Z-format and per-record tests rely on these values.
        /// </summary>
        static readonly string ItemsReply = "2" + S + "fenmero.STATUS=0" + S + "fenmero.SECTION=page" + S + "fenmero.COUNT=0" + S + "fenmero.SECTIONEND=page"
            + S + "fenmero.SECTION=items" + S + "fenmero.COUNT=3" + S + "$HEAD=Fruit"
            + S + "fenmero.RECORD=1" + S + "$NAME=apple" + S + "$PRICE=12" + S + "$STOCK=5" + S + "$ID=7"
            + S + "fenmero.RECORD=2" + S + "$NAME=pear" + S + "$PRICE=0" + S + "$STOCK=0" + S + "$ID=8"
            + S + "fenmero.RECORD=3" + S + "$NAME=plum" + S + "$PRICE=3" + S + "$STOCK=" + S + "$ID=9"
            + S + "fenmero.SECTIONEND=items";

        /// <summary>
        /// Builds a reply for session S1 and fails the test at once if its packet does not parse.
        /// </summary>
        static FenbezoReply Reply(string packet)
        {
            FenbezoReply r = new FenbezoReply("S1", packet, false);
            Assert.True(r.parsePacket());
            return r;
        }

        /// <summary>
        /// The template is saved as name.htm and rendered against the reply. The status string goes
        /// to the parser unchanged, and wml becomes the parser's first constructor argument.
        /// </summary>
        string Render(string template, FenbezoReply reply, string status = "0", string name = "t", bool wml = false)
        {
            File.WriteAllText(Path.Combine(dir, name + ".htm"), template);
            StringWriter w = new StringWriter();
            Assert.True(new FenbezoParse(wml, "sv", "", false).ParseHtmlFile(reply, w, "127.0.0.1/", "", name, dir + "/", status, false));
            return w.ToString();
        }

        /// <summary>
        /// Posted lines go into the FenbezoData before scanning. The result lists every line it
        /// holds afterwards, so the posted lines come first, as "$ID=7" does in the first expected
        /// list.
        /// </summary>
        string[] Scan(string template, params string[] posted)
        {
            File.WriteAllText(Path.Combine(dir, "t.htm"), template);
            FenbezoData q = new FenbezoData();
            q.setInit(0);
            foreach (string p in posted) q.addPar(p);
            Assert.True(new FenbezoParse(false, "sv", "", false).ScanHtmlFile(q, "127.0.0.1/", "", "t.htm", dir + "/", false));
            string[] lines = new string[q.getParCount()];
            for (int i = 0; i < lines.Length; i++) lines[i] = q.getTag(i);
            return lines;
        }

        [Fact]
        public void ReplyKeepsHeaderSectionFieldsAndRecords()
        {
            FenbezoReply r = Reply(ItemsReply);
            // The leading item "2" makes the reply a RESULT.
            Assert.Equal(FenbezoReply.RESULT, r.getType());
            Assert.Equal("0", r.find("fenmero.STATUS"));
            r.find_SectionInit("items");
            Assert.Equal(3, r.getSectionRecordCount());
            // Index 0 reads section-level fields such as $HEAD and the COUNT line. Records count
            // from 1, so index 2 is pear, and index 4, past the three records, gives an empty
            // string.
            Assert.Equal("Fruit", r.findinRecord("$HEAD", 0));
            Assert.Equal("3", r.findinRecord("fenmero.COUNT", 0));
            Assert.Equal("pear", r.findinRecord("$NAME", 2));
            Assert.Equal("9", r.findinRecord("$ID", 3));
            Assert.Equal("", r.findinRecord("$NAME", 4));
            Assert.Equal("12", r.findRecordInSection("items", "$PRICE", 1));
            // The page section has COUNT=0 and no records.
            r.find_SectionInit("page");
            Assert.Equal(0, r.getSectionRecordCount());
        }

        [Fact]
        public void ReplyTypesAreTheFirstItem()
        {
            // The first item alone sets the type: 3 gives TIMEOUT and 4 gives ERROR, and the
            // STATUS field stays readable either way.
            Assert.Equal(FenbezoReply.TIMEOUT, Reply("3" + S + "fenmero.STATUS=902").getType());
            FenbezoReply e = Reply("4" + S + "fenmero.STATUS=17");
            Assert.Equal(FenbezoReply.ERROR, e.getType());
            Assert.Equal("17", e.find("fenmero.STATUS"));
            FenbezoReply none = new FenbezoReply(false);
            none.setPacketERROR();
            Assert.True(none.parsePacket()); // a lost reply reads as an error reply
            Assert.Equal(FenbezoReply.ERROR, none.getType());
            Assert.Equal(FenbezoReply.ERROR, Reply("12" + S + "4" + S + "fenmero.STATUS=1").getType()); // the whole token is the type
            Assert.False(new FenbezoReply(false).parsePacket()); // an empty reply has none
        }

        [Fact]
        public void MissingSectionAndFieldAreNotFound()
        {
            // An unknown section gives null, and a prefix that no field starts with gives -1.
            Assert.Null(new dp().getSection("nosuch"));
            dpdb d = new dpdb(2, 2);
            d.add("$A", "1");
            Assert.Equal(-1, d.findBeginsWith(0, "$SEL"));
        }

        [Fact]
        public void FilePacketIsSaved()
        {
            // Deleting the file both before and after the check means a file left by an earlier
            // run cannot make the test pass.
            string file = "JavaWebServer1.1.3public_htmltmpxxx.txt";
            File.Delete(file);
            // A file packet of type 5 with \r between items: FILETYPE txt, SIZE 3, then the three
            // bytes after END, which are expected to become the file's whole content.
            Assert.True(new FenbezoData("5\rfenmero.FILETYPE=txt\rfenmero.SIZE=3\rfenmero.END=\rabc").parsePacket());
            Assert.Equal("abc", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void ScanTurnsSectionsAndFieldsIntoRequestLines()
        {
            // The expected order is: the posted line, then one fenmero line per section attribute
            // in tag order (the unknown BETA included), with KEY's [$ID] filled from the posted
            // $ID=7. Then comes a single RECORD 1 block that names each field once. $NAME occurs
            // three times in the record but gives one RETFIELD, $ID comes from the link, and $NR
            // comes from the hidden input.
            string[] lines = Scan("<html><body><SECTION NAME=\"items\" COMMAND=\"select\" DATABASE=\"items\" INDEX=\"$NAME\" KEY=\"[$ID]\" COUNT=\"5\" BETA=\"b\">"
                + "<RECORD name=\"r\">$NAME [$PRICE:I8] [$NAME:U] <IF name=\"$STOCK\" op=\"greater\" value=\"0\">x</IF>"
                + "<A HREF=\"../udn_fenvodex.aspx?fenmero.PAGE=h_item.htm&$ID\">s</A><INPUT TYPE=\"hidden\" NAME=\"$NR\" VALUE=\"\"></RECORD></SECTION></body></html>",
                "$ID=7");
            Assert.Equal(new[] { "$ID=7", "fenmero.SECTION=items", "fenmero.COMMAND=select", "fenmero.DATABASE=items", "fenmero.INDEX=$NAME",
                "fenmero.KEY=7", "fenmero.COUNT=5", "fenmero.BETA=b", "fenmero.RECORD=1", "fenmero.RETFIELD=$NAME", "fenmero.RETFIELD=$PRICE",
                "fenmero.RETFIELD=$STOCK", "fenmero.RETFIELD=$ID", "fenmero.RETFIELD=$NR", "fenmero.RECORDEND=1", "fenmero.SECTIONEND=items" }, lines);
            // no KEY line without KEY, COUNT -1 without COUNT
            string[] bare = Scan("<SECTION NAME=\"a\" DATABASE=\"d\"></SECTION>");
            Assert.Contains("fenmero.COUNT=-1", bare);
            Assert.DoesNotContain(bare, l => l.StartsWith("fenmero.KEY"));
            // an input without TYPE is a text field, one without NAME still asks for its SRC field; the AUTH level without its quotes
            string[] more = Scan("<!AUTH level=\"3\"><SECTION NAME=\"a\" DATABASE=\"d\"><INPUT NAME=\"$X\" VALUE=\"$X\"><INPUT TYPE=\"image\" SRC=\"$IMG\"></SECTION>");
            Assert.Contains("fenmero.AUTH=3", more);
            Assert.Contains("fenmero.RETFIELD=$X", more);
            Assert.Contains("fenmero.RETFIELD=$IMG", more);
        }

        [Fact]
        public void ParseRepeatsRecordsAndFillsFields()
        {
            // The RECORD body repeats once per record, and RECIX numbers the records from 1.
            // [$PRICE:Z] blanks pear's 0, and $HEAD inside the section takes the section field.
            string html = Render("<html><head></head><body><SECTION NAME=\"items\"><h1>$HEAD</h1><RECORD name=\"r\"><li><RECIX>:$NAME=[$PRICE:Z]</li></RECORD></SECTION>$NAME</body></html>", Reply(ItemsReply));
            Assert.Contains("<BASE HREF=\"http://127.0.0.1/\" />", html);
            Assert.Contains("<h1>Fruit</h1><li>1:apple=12</li><li>2:pear=</li><li>3:plum=3</li>", html);
            Assert.EndsWith("$NAME</body></html>", html); // outside a section a field stays as it is
            // COUNT on the section tag caps the records shown
            Assert.Contains("<li>apple</li><li>pear</li></ul>", Render("<body><SECTION NAME=\"items\" COUNT=\"2\"><ul><RECORD name=\"r\"><li>$NAME</li></RECORD></ul></SECTION></body>", Reply(ItemsReply)));
        }

        [Fact]
        public void ParseFailsWhenTheReplyLacksASection()
        {
            // The template asks for section other, which ItemsReply lacks, so ParseHtmlFile must
            // return false.
            File.WriteAllText(Path.Combine(dir, "t.htm"), "<body><SECTION NAME=\"other\">x</SECTION></body>");
            Assert.False(new FenbezoParse(false, "sv", "", false).ParseHtmlFile(Reply(ItemsReply), new StringWriter(), "127.0.0.1/", "", "t.htm", dir + "/", "0", false));
        }

        [Fact]
        public void ErrorStatusEndsThePageWithShowSysStat()
        {
            // The session's ERRET value is expected as the fourth argument of showSys_STAT.
            HttpContext.Current.Session["ERRET"] = "more";
            // With no reply and the status "0802;h_list.htm", the page is expected to load the
            // script named after the language "sv" and to end with a showSys_STAT call carrying
            // that status and the session timeout.
            string html = Render("<html><head></head><body><p id=\"stat\"></p></body></html>", null, "0802;h_list.htm", "sys_stat");
            Assert.Contains("<script src=\"script/uj_ln_sv.js\"></script>", html);
            Assert.EndsWith("<script>showSys_STAT('0802;h_list.htm','','','more','" + udn_fenvodex.m_iSessionTimeout + "');</script></body></html>", html);
        }

        [Theory]
        [InlineData("equal", "Apple", "apple", true)]
        [InlineData("not_equal", "apple", "pear", true)]
        [InlineData("greater", "10", "9", true)]     // numbers compare as numbers
        [InlineData("greater", "b", "a", true)]      // else as text
        [InlineData("less", "2.5", "10.0", true)]
        [InlineData("greater_or_equal", "5", "5", true)]
        [InlineData("less_or_equal", "6", "5", false)]
        [InlineData("greater", "-5", "0", false)]    // against 0 too
        [InlineData("less", "-5", "0", true)]
        [InlineData("startswith", "Banana", "ban", true)]
        [InlineData("endswith", "Banana", "NA", true)]
        [InlineData("contains", "Banana", "nan", true)]
        [InlineData("empty", "", "", true)]
        [InlineData("not_empty", "", "", false)]
        public void IfOperators(string op, string field, string value, bool expected)
        {
            // Expression takes the field value, operator and comparison value directly, so the
            // name in the constructor's tag plays no part. As the data shows, equal and endswith
            // ignore case ("Apple" against "apple", "Banana" against "NA").
            Assert.Equal(expected, new IFTag("<IF name=\"$X\">").Expression(field, op, value));
        }

        [Fact]
        public void IfElseIfElseChooseOneBranchPerRecord()
        {
            // Apple has stock 5, which gives "in". Pear has stock 0, which gives "out", and being
            // record 2 it also gets "*". Plum's empty stock is neither greater than nor equal to
            // 0, so ELSE gives "none", and its non-empty price with an empty stock meets the &&
            // condition and adds "!". After the records, count 3 gives "three", and sess.WHO
            // "Anna" matches "anna" regardless of case.
            string html = Render("<body><SECTION NAME=\"items\"><RECORD name=\"r\">(<IF name=\"$STOCK\" op=\"greater\" value=\"0\">in<ELSEIF name=\"$STOCK\" op=\"equal\" value=\"0\">out<ELSE>none</IF>"
                + "<IF name=\"index\" op=\"equal\" value=\"2\">*</IF><IF name=\"$PRICE\" op=\"not_empty\" value=\"\" && name=\"$STOCK\" op=\"empty\" value=\"\">!</IF>)</RECORD>"
                + "<IF name=\"count\" op=\"equal\" value=\"3\">three</IF><IF name=\"sess.WHO\" op=\"equal\" value=\"anna\">anna</IF></SECTION></body>", Reply(ItemsReply).WithSession("WHO", "Anna"));
            Assert.Equal("<body>(in)(out*)(none!)threeanna</body>", html);
        }

        [Fact]
        public void IfOutsideASection()
        {
            // Outside any section the IF still reads session values, and only the first branch
            // that matches is written.
            Assert.Equal("<body>anna</body>", Render("<body><IF name=\"sess.WHO\" op=\"equal\" value=\"anna\">anna<ELSEIF name=\"sess.WHO\" op=\"empty\" value=\"\">none</IF></body>",
                Reply(ItemsReply).WithSession("WHO", "anna")));
        }

        [Fact]
        public void FieldFormats()
        {
            FenbezoReply r = new FenbezoReply(false);
            Func<string, string[], string> f = (v, codes) => r.formatVariable(v, new ArrayList(codes));
            // Codes apply in list order. U upper-cases. I8 right-aligns in 8 characters (" Apple"
            // gives three spaces and "apple"), while I3 keeps the last three characters. X3
            // capitalises only the first letter. Z turns "0" into an empty string. W1 escapes
            // quotes, W3 percent-encodes each Latin-1 byte (å gives %E5), and W4 turns <BR> into
            // CRLF.
            Assert.Equal("APPLE", f("apple", new[] { "U" }));
            Assert.Equal("   apple", f(" Apple", new[] { "I8" }));
            Assert.Equal("ple", f("apple", new[] { "I3" }));
            Assert.Equal("Apple", f("aPPLE", new[] { "X3" }));
            Assert.Equal("", f("0", new[] { "Z" }));
            Assert.Equal("it\\'s", f("it's", new[] { "W1" }));
            Assert.Equal("a%20b%2B%E5", f("a b+\u00e5", new[] { "W3" }));
            // us_gen's one-code formatVariable is expected to give the same W3 result as
            // FenbezoReply's.
            Assert.Equal("a%20b%2B%E5", new us_gen().formatVariable("a b+\u00e5", "W3"));
            Assert.Equal("a\r\nb", f("a<BR>b", new[] { "W4" }));
            Assert.Equal("   APPLE", f("apple", new[] { "I8", "U" }));
            // the page splits "[$X:UI8]" into the codes U, I8
            Assert.Contains("<b>   APPLE</b>", Render("<body><SECTION NAME=\"items\"><RECORD name=\"r\"><IF name=\"index\" op=\"equal\" value=\"1\"><b>[$NAME:I8U]</b></IF></RECORD></SECTION></body>", Reply(ItemsReply)));
        }

        [Fact]
        public void LinksAndInputsAreRewrittenPerRecord()
        {
            // Inside a record the link's "&$ID" becomes "&$ID=8" for pear. Input names gain the
            // record number in parentheses, and VALUE takes that record's field.
            string html = Render("<body><SECTION NAME=\"items\"><RECORD name=\"r\"><A HREF=\"../udn_fenvodex.aspx?fenmero.PAGE=h_item.htm&$ID\">$NAME</A>"
                + "<INPUT TYPE=\"text\" NAME=\"$PRICE\" VALUE=\"$PRICE\"><INPUT TYPE=\"checkbox\" NAME=\"$STOCK\" VALUE=\"[$STOCK]\"></RECORD>"
                + "<a href=\"x.htm?$ID\">plain</a><INPUT TYPE=\"text\" NAME=\"$HEAD\" VALUE=\"\"></SECTION></body>", Reply(ItemsReply));
            Assert.Contains("<A HREF=\"../udn_fenvodex.aspx?fenmero.PAGE=h_item.htm&$ID=8\">pear</A>", html);
            Assert.Contains("<INPUT TYPE=\"text\" NAME=\"$PRICE(2)\" VALUE=\"0\">", html);
            Assert.Contains("<INPUT TYPE=\"checkbox\" NAME=\"$STOCK(1)\" VALUE=\"5\">", html);
            // outside the records: section fields, no index on the name
            Assert.Contains("<INPUT TYPE=\"text\" NAME=\"$HEAD\" VALUE=\"Fruit\">", html);
            // $ID is not a section field, so outside the records the link gets "$ID=" with nothing
            // after it.
            Assert.Contains("<a href=\"x.htm?$ID=\">plain</a>", html);
        }

        [Theory]
        [InlineData("<INPUT NAME=\"$NAME\" VALUE=\"\">", "<INPUT NAME=\"$NAME(2)\" VALUE=\"pear\">")] // no TYPE: a text field
        [InlineData("<INPUT TYPE=\"submit\" VALUE=\"ok\">", "<INPUT TYPE=\"submit\" VALUE=\"ok\">")]
        [InlineData("<INPUT TYPE=\"text\" NAME=\"\" VALUE=\"ok\">", "VALUE=\"ok\">")]
        [InlineData("<DIV NAME=\"d$RECIX.$NAME\">", "<DIV NAME=\"d2.pear\">")] // $RECIX in a name keeps its other fields
        [InlineData("<META NAME=\"m$RECIX.$NAME\" CONTENT=\"x\">", "<META NAME=\"m2.pear\" CONTENT=\"x\">")]
        public void TagsInARecord(string tag, string expected)
        {
            // The tag sits in a one-tag record that repeats for all three records; each expected
            // string matches record 2, pear.
            Assert.Contains(expected, Render("<body><SECTION NAME=\"items\"><RECORD name=\"r\">" + tag + "</RECORD></SECTION></body>", Reply(ItemsReply)));
        }

        [Theory]
        [InlineData(false, "<OPTION VALUE=\"[$TIMESTAMP]\">")]
        [InlineData(false, "<A HREF=\"x.htm?$TIMESTAMP\">")]
        [InlineData(false, "<A ID=\"$TIMESTAMP\" HREF=\"x.htm\">")]
        [InlineData(true, "<a href=\"x.wml?[$TIMESTAMP]\">")]
        public void TimestampIsTheTimeNow(bool wml, string tag)
        {
            // Each form of $TIMESTAMP, in HTML or in WML mode, must render as "tmst=" followed by
            // a time other than 00:00:00.
            string html = Render("<body><SECTION NAME=\"items\"><RECORD name=\"r\">" + tag + "</RECORD></SECTION></body>", Reply(ItemsReply), wml: wml);
            Assert.Contains("tmst=", html);
            Assert.DoesNotContain("tmst=00:00:00", html);
        }

        [Fact]
        public void LayoutElementsKeepTheirAttributes()
        {
            // Each element goes through startElement and endElement as a SAX parser would feed it.
            // TEXT, RECT and IMAGE land in fixedLayout in that order, while DATA lands in
            // userLayout as a Text.
            XMLLayoutHandler h = new XMLLayoutHandler("S1", null);
            foreach (string xml in new[] { "<LAYOUTDATA/>", "<TEXT x=\"5\" font=\"f1\"/>", "<RECT x=\"1\" cy=\"4\" pen=\"2\"/>", "<IMAGE x=\"3\" name=\"a.gif\" type=\"gif\"/>", "<DATA id=\"$NAME\" y=\"7\" type=\"L\"/>" })
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlElement e = doc.DocumentElement;
                h.startElement("", e.Name, e.Name, e.Attributes);
                h.endElement("", e.Name, e.Name);
            }
            Text t = (Text)h.m_layout.fixedLayout[0], d = (Text)h.m_layout.userLayout[0];
            Rect r = (Rect)h.m_layout.fixedLayout[1];
            Image i = (Image)h.m_layout.fixedLayout[2];
            // The expected values show RECT's cy stored as height and DATA's type "L" stored as
            // logic true.
            Assert.Equal(new object[] { 5, "f1", 1, 4, 2, 3, "gif", "$NAME", 7, true }, new object[] { t.x, t.font, r.x, r.height, r.pen, i.x, i.type, d.id, d.y, d.logic });
            Assert.StartsWith("a.gif", i.name);
            // The image name only has to start with a.gif and must not be a.gif followed by a zero
            // time.
            Assert.NotEqual("a.gif00:00:00", i.name);
        }

        [Fact]
        public void TreeSectionBuildsNestedListAndWordlist()
        {
            // $LE is the nesting level, $TY 0 is a plain entry and 1 a link to $VA, and $TX is the
            // text. The two level-2 records therefore nest under Items.
            string reply = "2" + S + "fenmero.STATUS=0" + S + "fenmero.SECTION=menu" + S + "fenmero.COUNT=4"
                + S + "fenmero.RECORD=1" + S + "$LE=1" + S + "$TY=0" + S + "$VA=1" + S + "$TX=Items"
                + S + "fenmero.RECORD=2" + S + "$LE=2" + S + "$TY=1" + S + "$VA=l.htm" + S + "$TX=List"
                + S + "fenmero.RECORD=3" + S + "$LE=2" + S + "$TY=1" + S + "$VA=f.htm" + S + "$TX=Find"
                + S + "fenmero.RECORD=4" + S + "$LE=1" + S + "$TY=1" + S + "$VA=o.htm" + S + "$TX=Out"
                + S + "fenmero.SECTIONEND=menu";
            string html = Render("<body><SECTION NAME=\"menu\" COMMAND=\"treeviewmenu\" KEY=\"1\"></SECTION></body>", Reply(reply));
            Assert.Contains("<ul class=\"treeviewmenu\"><li>Items<ul><li><a href=\"l.htm\">List</a></li><li><a href=\"f.htm\">Find</a></li></ul></li><li><a href=\"o.htm\">Out</a></li></ul>", html);
            // The word list keeps only the link entries, sorted by text: Find, List, Out.
            Assert.Contains("<ul class=\"wordlist\"><li><a href=\"f.htm\">Find</a></li><li><a href=\"l.htm\">List</a></li><li><a href=\"o.htm\">Out</a></li></ul>", html);
            // "treeview" alone builds nothing
            Assert.DoesNotContain("<ul", Render("<body><SECTION NAME=\"menu\" COMMAND=\"treeview\"></SECTION></body>", Reply(reply)));
        }

        [Fact]
        public void LanguageTagsTakeTheSessionsTexts()
        {
            // ['Spara':save] takes "Save" from the session's hLang table, both in text and in an
            // attribute. ['Namn':name] has no entry and falls back to its quoted default Namn.
            Hashtable lang = new Hashtable();
            lang["save"] = "Save";
            HttpContext.Current.Session["hLang"] = lang;
            Assert.Equal("<body>Save Namn<input value=\"Save\"></body>", Render("<body>['Spara':save] ['Namn':name]<input value=\"['Spara':save]\"></body>", null));
        }

        [Fact]
        public void AnUnclosedLanguageTagStaysAsItIs()
        {
            HttpContext ctx = HttpContext.Current;
            // Rendering runs on a pool thread with the context copied over, so a parser that never
            // returns makes Wait give false after 10 seconds instead of blocking the whole run.
            Task<string> html = Task.Run(() => { HttpContext.Current = ctx; return Render("<body><input value=\"['Spara'\"></body>", null); });
            Assert.True(html.Wait(10000)); // it hung
            Assert.Equal("<body><input value=\"['Spara'\"></body>", html.Result);
        }

        [Fact]
        public void CryptRoundTripWithThePagesKey()
        {
            // A login packet with \r between items; the ciphertext must keep the same length.
            string body = "1\rfenmero.SESSION=ABC\rlogin_NAME=anna\rfenmero.END=\r";
            string sent = new UniCrypt().encrypt("<CRYPT_KEY>", body);
            Assert.NotEqual(body, sent);
            Assert.Equal(body.Length, sent.Length);
            Assert.Equal('\r', sent[1]); // only printable characters are enciphered
            Assert.Equal(body, new UniCrypt().decrypt("<CRYPT_KEY>", sent));
            // Decrypting with a different key must not give the body back.
            Assert.NotEqual(body, new UniCrypt().decrypt("other", sent));
        }

        /// <summary>
        /// Gen opens us_gen's protected packet steps to the tests. Send passes a new, unconnected
        /// TcpClient alongside the stream the test supplies.
        /// </summary>
        class Gen : us_gen
        {
            public bool Client() { return clientPacket(); }
            public bool Build() { return buildPacket(); }
            public bool Send(NetworkStream s) { return sendPacket(new TcpClient(), s, 1); }
        }

        [Fact]
        public void GenPacketTakesEachFieldOnce()
        {
            // $ID(4) and $QTY(4) are named in multivalue and keep their index. Of $X(1) and $X(2),
            // only one line, $X=7, is expected. Both sess values are sent, but only WHO is
            // expected in the session, with ROOT left unset.
            Request("multivalue=$ID,$QTY&$ID(4)=5&$QTY(4)=11&$X(1)=7&$X(2)=8&sess.root=x&sess.who=Anna");
            Gen g = new Gen();
            Assert.True(g.Client() && g.Build());
            Assert.Equal("1\rmultivalue=$ID,$QTY\r$ID(4)=5\r$QTY(4)=11\r$X=7\rsess.root=x\rsess.who=Anna\r", g.uSend.BufToString("1"));
            Assert.Null(HttpContext.Current.Session["ROOT"]); // the page's own entry
            Assert.Equal("Anna", HttpContext.Current.Session["WHO"]);
            // With an empty SESSION table added, "a=1,b" becomes the lines a=1 and an empty b=.
            g.uDataset.addTable(new DataTable("SESSION"));
            g.addFieldValues("a=1,b");
            Assert.EndsWith("\ra=1\rb=\r", g.uSend.BufToString("1"));
            UniSend u = new UniSend();
            // addParNoDupl drops the second ID, but $XID and ID count as different names.
            u.addParNoDupl("$XID", "5");
            u.addParNoDupl("ID", "6");
            u.addParNoDupl("ID", "7");
            Assert.Equal("1\r$XID=5\rID=6\r", u.BufToString("1"));
        }

        [Fact]
        public void GenSendsTheCryptByteAndReadsLongReplies()
        {
            // Port 0 lets the system choose a free port. The listener stops after its one accept,
            // and both ends of that connection stay open.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            NetworkStream client = new TcpClient("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port).GetStream(), server = l.AcceptTcpClient().GetStream();
            l.Stop();
            Gen g = new Gen();
            g.uSend.addPar("login_NAME", "anna");
            Assert.True(g.Send(client));
            byte[] b = new byte[100];
            string got = Encoding.GetEncoding(1252).GetString(b, 0, server.Read(b, 0, b.Length));
            Assert.Equal('\u0002', got[0]); // crypt on: the byte the data server reads
            // Everything after the 8-byte header must decrypt, with this key, back to the send
            // buffer.
            Assert.Equal(g.uSend.BufToString("1"), new UniCrypt().decrypt("CRYPT_KEY_PLACEHOLDER", got.Substring(8)));
            string body = new string('x', 9000) + "\u00e5";
            // The reply starts with a zero flag byte, so no decryption applies. The seven-digit
            // length counts the header as well: 9001 characters plus 8 gives 0009009. The body
            // ends in å to check code page 1252 decoding.
            b = Encoding.GetEncoding(1252).GetBytes("\0" + (body.Length + 8).ToString("D7") + body);
            server.Write(b, 0, b.Length);
            Assert.Equal(body, us_generic.receive(client, false));
        }

        [Fact]
        public void ExpiredSessionAndFailedPortLookupLeaveNothingBehind()
        {
            // A session last seen 30 minutes ago has expired under a 20-minute limit, and adding A
            // again with the current time makes it current.
            SessionRegister r = new SessionRegister();
            r.addSession(null, "A", DateTime.Now.AddMinutes(-30));
            Assert.True(r.hasExpired("A", 20));
            r.addSession(null, "A", DateTime.Now);
            Assert.False(r.hasExpired("A", 20));
            // Binding port 0 and stopping at once yields a port with no listener, so attachToHost
            // must fail.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Assert.False(new UniAttach(port, "127.0.0.1", 1, 1, 1, 1000, true).attachToHost());
            Assert.False((bool)typeof(UniAttach).GetField("bBusy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)); // later callers need not wait
        }
    }

    static class ReplyExtensions
    {
        /// <summary>
        /// Stores the value in the current session and returns the same reply, so the value is in
        /// place inside Render's argument list before parsing starts.
        /// </summary>
        public static FenbezoReply WithSession(this FenbezoReply r, string key, string value)
        {
            HttpContext.Current.Session[key] = value;
            return r;
        }
    }
}
