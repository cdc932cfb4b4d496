using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using QuararixEngine;
using Tests.Shared;
using Xunit;

namespace Quararix.Tests
{
    /// <summary>
    /// Serves a copy of 004_QUARARIX/site with tools/serve-site on 8004 against the engine stand-in (stubs/QuararixEngine)
    /// on 5000, run in this process. A second copy with devtype=2 in settings.ini serves the phone pages.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Browser.Send prefixes every path with this, so tests pass relative paths without a
        /// leading slash, and "" asks for the entry page.
        /// </summary>
        public const string Url = "http://127.0.0.1:8004/";
        /// <summary>
        /// Both folders sit under the same per-fixture temp folder; PhoneSite differs from Site
        /// only in its settings.ini.
        /// </summary>
        public readonly string Site, PhoneSite;
        /// <summary>
        /// Set only if the Engine constructor returns; Dispose stops it only when it is set.
        /// </summary>
        readonly Engine engine;

        public SiteFixture()
        {
            // A fresh GUID per fixture keeps repeated or concurrent runs from writing into each
            // other's copies.
            string tmp = Path.Combine(Path.GetTempPath(), "quararix-site-" + Guid.NewGuid().ToString("N"));
            Site = Path.Combine(tmp, "site");
            PhoneSite = Path.Combine(tmp, "phone");
            SiteHost.Copy(Path.Combine(SiteHost.Root, "004_QUARARIX", "site"), Site);
            // Copies from the already copied Site, so both folders start identical before the
            // phone settings are written.
            SiteHost.Copy(Site, PhoneSite);
            // WriteAllText replaces the whole file, so the phone copy has exactly these five keys
            // and nothing else from the shipped settings.ini.
            File.WriteAllText(Path.Combine(PhoneSite, "settings.ini"),   // written as settings.ini's documentation shows it
                "inetaddr = 127.0.0.1\nport = 5000\nstartdlg = aspmain.d\nlogdir = /tmp/quararix-8004\ndevtype = 2\n");
            try
            {
                engine = new Engine(5000, Engine.ReadUsers(Path.Combine(SiteHost.Root, "stubs", "QuararixEngine", "engine.ini")));
                engine.Start();
            }
            catch (SocketException) { }   // the stand-in already runs on its port (README start)
            // Serve stops whatever listens on 8004, starts the copy and blocks until pc.htm
            // answers, so the first test never meets an uncompiled site.
            Serve(Site);
        }

        /// <summary>
        /// The warm-up request uses a throwaway Browser, so it leaves no cookie in any test's
        /// session; phone tests call this to swap folders behind the same port.
        /// </summary>
        public void Serve(string dir) { SiteHost.Serve(dir, 8004, () => new Browser().Get("pc.htm")); }

        public void Dispose()
        {
            // The web server is stopped before the engine, so no page is still talking to the
            // engine while it stops.
            SiteHost.Run("tools/serve-site", "stop 8004");
            if (engine != null) engine.Stop();
        }
    }

    /// <summary>A browser without script: keeps cookies, follows redirects, posts the page's form back as the page script would.</summary>
    public class Browser
    {
        /// <summary>
        /// Not readonly because FreshSession swaps in an empty container, which drops the web
        /// session cookie.
        /// </summary>
        CookieContainer jar = new CookieContainer();
        readonly string agent;
        /// <summary>
        /// Always the last response; Page is writable so a test can put an earlier page back and
        /// submit its form again.
        /// </summary>
        public string Page, Address, Headers;

        /// <summary>
        /// Defaults to a desktop Chrome agent; the PDA and phone tests pass device agents so the
        /// site picks their layouts.
        /// </summary>
        public Browser(string userAgent = "Mozilla/5.0 (X11; Linux x86_64) Chrome/120") { agent = userAgent; }

        public string Get(string path) { return Send(path, null); }

        /// <summary>
        /// GETs when form is null, otherwise POSTs it urlencoded; HttpWebRequest follows redirects
        /// by default, and a failing status makes GetResponse throw WebException.
        /// </summary>
        public string Send(string path, Dictionary<string, string> form)
        {
            var req = (HttpWebRequest)WebRequest.Create(SiteFixture.Url + path);
            req.CookieContainer = jar;
            req.UserAgent = agent;
            req.Timeout = 60000;
            if (form != null)
            {
                var sb = new StringBuilder();
                // Pairs are joined with '&' and UrlEncode turns spaces into '+', so {KR2: "Ada
                // Lovelace", KR5: "on"} becomes "KR2=Ada+Lovelace&KR5=on".
                foreach (var kv in form) sb.Append(sb.Length > 0 ? "&" : "").Append(HttpUtility.UrlEncode(kv.Key)).Append('=').Append(HttpUtility.UrlEncode(kv.Value));
                byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
            {
                // After redirects this is the final URI, which tests check with EndsWith.
                Address = resp.ResponseUri.ToString();
                Headers = resp.Headers.ToString();
                return Page = r.ReadToEnd();
            }
        }

        /// <summary>What the login pages' script does before it posts: the engine boots with the login when the web session starts.</summary>
        public void FreshSession() { jar = new CookieContainer(); }

        /// <summary>
        /// Posts only LOGIN and PASSWD, with whatever cookies the jar holds, to the same page the
        /// login form targets.
        /// </summary>
        public string LogIn(string login = "demo", string passwd = "demo")
        {
            return Send("quararix.aspx", new Dictionary<string, string> { { "LOGIN", login }, { "PASSWD", passwd } });
        }

        /// <summary>The values the page's form posts: inputs, checked boxes, selected options.</summary>
        public Dictionary<string, string> Fields()
        {
            // A later input with the same name overwrites an earlier one, and only checked radios
            // get here, so a radio group posts just its checked value.
            var f = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Page, "<input([^>]*)>"))
            {
                var a = new Dictionary<string, string>();
                // Only attributes written as name="value" are seen, so a box counts as checked
                // only when it carries checked="...".
                foreach (Match at in Regex.Matches(m.Groups[1].Value, "(\\w+)=\"([^\"]*)\"")) a[at.Groups[1].Value] = HttpUtility.HtmlDecode(at.Groups[2].Value);
                string type = a.ContainsKey("type") ? a["type"] : "text", name;
                // Submit, image and file inputs are left out, so a button is posted only when a
                // test names it in Submit, as a click would send it.
                if (!a.TryGetValue("name", out name) || type == "submit" || type == "image" || type == "file") continue;
                if ((type == "checkbox" || type == "radio") && !a.ContainsKey("checked")) continue;
                // A checked box without a value posts "on"; any other input without a value posts
                // "".
                f[name] = a.ContainsKey("value") ? a["value"] : (type == "checkbox" ? "on" : "");
            }
            // Singleline lets . span the option lines; the lazy .*? stops at each select's own
            // closing tag.
            foreach (Match m in Regex.Matches(Page, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // Only an option written with selected="selected" directly before value counts; a
                // select without one is left out of the form.
                Match o = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (o.Success) f[m.Groups[1].Value] = HttpUtility.HtmlDecode(o.Groups[1].Value);
            }
            return f;
        }

        /// <summary>Posts the form back with the given changes (a null value leaves the field out).</summary>
        public string Submit(params string[] changes)
        {
            // changes are name/value pairs; the i + 1 bound ignores an odd trailing name, and a
            // null value removes the field, as for an unticked box.
            var f = Fields();
            for (int i = 0; i + 1 < changes.Length; i += 2)
                if (changes[i + 1] == null) f.Remove(changes[i]); else f[changes[i]] = changes[i + 1];
            // Takes the first form's action; with no form the group is empty and the post goes to
            // the site root.
            string action = Regex.Match(Page, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value;
            // The action is HTML-encoded in the page, e.g. &amp; between query parameters, so it
            // is decoded before it is sent.
            return Send(HttpUtility.HtmlDecode(action), f);
        }

        /// <summary>What __doPostBack sends for a link, auto-post control or tab.</summary>
        public string PostBack(string target, params string[] changes)
        {
            // __EVENTTARGET is appended after the caller's pairs, so it wins over any earlier
            // setting of the same name.
            var c = new List<string>(changes) { "__EVENTTARGET", target };
            return Submit(c.ToArray());
        }

        public string Text(string id)
        {
            // Returns the text after the first element with that id up to the next '<', so nested
            // markup yields only its leading text; null when the id is absent.
            Match m = Regex.Match(Page, "id=\"" + Regex.Escape(id) + "\"[^>]*>([^<]*)<");
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Parses the whole page again on each call.
        /// </summary>
        public string Field(string name) { string v; return Fields().TryGetValue(name, out v) ? v : null; }

        /// <summary>
        /// Read from the script line that sets document.title, not from a &lt;title&gt; tag; ""
        /// when the page has no such line.
        /// </summary>
        public string Title { get { return Regex.Match(Page, "document.title = '([^']*)'").Groups[1].Value; } }
    }

    /// <summary>
    /// Every class in the "site" collection shares one SiteFixture, so the server and engine start
    /// once per run.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>The jobs of the site, as a browser runs them, against the engine stand-in.</summary>
    [Collection("site")]
    public class SiteTests
    {
        readonly SiteFixture site;
        public SiteTests(SiteFixture f) { site = f; }

        [Fact]
        public void EntryLeadsToLoginAndARightLoginShowsTheStartDialogAWrongOneTheEnginesMessage()
        {
            var b = new Browser();
            b.Get("");   // the frames the engine names (Frames, Cmd), the login in M
            // The entry frameset must name its frames as the engine commands address them, with
            // only M loading the login.
            Assert.Matches("<frame name=\"T\">\\s*<frameset[^>]*>\\s*<frame name=\"L\">\\s*<frame name=\"M\" src=\"login.htm\">\\s*"
                + "<frame name=\"R\">\\s*</frameset>\\s*<frame name=\"B\">", b.Page);
            b.Get("login.htm");
            Assert.Matches("<form [^>]*action=\"quararix.aspx\"", b.Page);
            Assert.Contains("name=\"LOGIN\"", b.Page);
            Assert.Contains("onsubmit=\"return FreshSession()\"", b.Page);
            // Matches login.htm's onsubmit: a new cookie jar starts a new web session, so the
            // engine boots with this login.
            b.FreshSession();
            b.LogIn();
            Assert.Equal("QUARARIX start", b.Title);
            Assert.Equal("KR2", b.Field("CtrlFocus"));
            // A separate Browser keeps the wrong login in its own session, away from the logged-in
            // one.
            var w = new Browser();
            w.LogIn("demo", "wrong");
            Assert.Contains("Wrong login or password for user 'demo'.", w.Text("Label2"));
            Assert.Contains("href=\"Default.aspx?reconnect=1\" target=\"_top\"", w.Page);   // out of the frames
            w.Get("Default.aspx?reconnect=1");
            Assert.Contains("src=\"login.htm\"", w.Page);
        }

        // A broker of the test's own that answers each connection in turn ("reset" drops it, "" answers nothing, PORT is its port).
        static List<string> Broker(TcpListener l, params string[] answers)
        {
            // Filled by the accept thread while the test runs; the test reads it after its request
            // has come back.
            var got = new List<string>();
            new Thread(() =>
            {
                try
                {
                    // i counts connections; any connection past the scripted answers gets "",
                    // which sends nothing back.
                    for (int i = 0; ; i++)
                        using (TcpClient c = l.AcceptTcpClient())
                        {
                            // PORT is replaced with the listener's own port, so an answer can
                            // point the site at this same broker for its next connection.
                            string a = i < answers.Length ? answers[i].Replace("PORT", ((IPEndPoint)l.LocalEndpoint).Port.ToString()) : "";
                            var req = new byte[10];
                            // Reads until 10 bytes have arrived or the peer closes; the loop body
                            // is empty because the for header does the work.
                            for (int n = 0, r; n < 10 && (r = c.GetStream().Read(req, n, 10 - n)) > 0; n += r) ;
                            // Locked because this thread adds while the test thread may read the
                            // list.
                            lock (got) got.Add(Encoding.ASCII.GetString(req));
                            // For "reset", a zero linger time makes Close drop the connection
                            // abruptly instead of closing it normally.
                            if (a != "reset") c.GetStream().Write(Encoding.ASCII.GetBytes(a), 0, a.Length);
                            else { c.Client.LingerState = new LingerOption(true, 0); c.Client.Close(); }
                        }
                }
                catch (Exception) { }   // stopped
            }) { IsBackground = true }.Start();
            // Returned at once; it fills as connections arrive.
            return got;
        }

        [Theory]
        [InlineData("The engine is down for service.", "0", "PORT", "00000031The engine is down for service.")]  // 0: ask for the service's message
        [InlineData("Kunde inte ansluta", "0", "")]   // 0, and no port for the message
        [InlineData("Kunde läsas data", "reset")]     // the broker drops the connection
        public void ABrokerWithoutASessionLeadsToTheErrorPage(string error, params string[] answers)
        {
            // Port 0 lets the operating system choose a free port, read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string ini = Path.Combine(site.Site, "settings.ini"), was = File.ReadAllText(ini);
            try
            {
                File.WriteAllText(ini, was.Replace("port=5000", "port=" + ((IPEndPoint)l.LocalEndpoint).Port));
                List<string> got = Broker(l, answers);
                var b = new Browser();
                b.LogIn();
                Assert.Contains(error, b.Page);
                // Only the first case opens a third connection, and this is the request the site
                // sent on it.
                if (answers.Length > 2) Assert.Equal("6\0\0\0\0\0\0\0\0\0", got[2]);   // the message's request
            }
            finally { File.WriteAllText(ini, was); l.Stop(); }
        }

        [Fact]
        public void FormBuildsEachControlTypeAsItsWebControl()
        {
            var b = new Browser();
            b.LogIn();
            string p = b.Page;
            Assert.Matches("<input type=\"text\"[^>]*onchange=\"[^\"]*__doPostBack[^>]*name=\"KR2\"", p);   // edit that posts its changes
            Assert.Matches("<input type=\"password\" name=\"KR4\"", p);
            Assert.Matches("<input id=\"KR5\" type=\"checkbox\" name=\"KR5\" onclick=\"[^\"]*__doPostBack", p);
            Assert.Equal(2, Regex.Matches(p, "type=\"radio\" name=\"Group1\"").Count);
            Assert.Matches("<select name=\"KR8\"[^>]*>\\s*<option selected=\"selected\" value=\"Red\">Red</option>\\s*<option value=\"Green\">", p);
            // &#39; is the HTML-encoded apostrophe around the __doPostBack arguments.
            Assert.Matches("<a id=\"9_2\" href=\"javascript:__doPostBack\\(&#39;9_2&#39;,&#39;&#39;\\)\">Gamma</a>", p);  // select list
            Assert.Contains("id=\"PC12\"", p);                                      // picture button
            Assert.Matches("<img id=\"KR19\"[^>]*src=\"image/logo.gif\" alt=\"Logo\"", p);
            Assert.Matches("<a id=\"13,2\" class=\"tab\"", p);                      // tab strip; its hidden page's text is left out
            Assert.DoesNotContain("id=\"KR17\"", p);
            Assert.Matches("name=\"DP11\"[^>]*onblur=\"javascript:DateCheck", p);
            Assert.Contains("src=\"image/datepick.gif\"", p);
            Assert.Matches("<table id=\"LC10_LC10\" class=\"ListControl\"", p);     // grid, rows as links
            Assert.Contains("__doPostBack(&#39;LC10$C10_2_0&#39;", p);
            Assert.Matches("<input type=\"submit\" name=\"KR20\" value=\"Compute\"", p);
        }

        [Fact]
        public void ALongGridPagesFromItsFirstPageAndTheListDialogsControlsRender()
        {
            var b = new Browser();
            b.LogIn();
            b.Get("quararix.aspx?dlg=asplist.d");
            // Text reads up to the next '<', so a '[' or ']' in the caption must arrive as plain
            // text.
            Assert.Equal("Rows ]all[ below", b.Text("KR1"));             // a ']' before the '['
            Assert.Matches("type=\"file\"[^>]*size=\"20\"", b.Page);     // characters: 140 / 7
            b.PostBack("LC4$P4_4");                                       // 130 rows of 5: page 4 of 26
            Assert.Equal("1 2 3 4 5 6 7 8 9 10 11 12 13 14 15", string.Join(" ",
                Regex.Matches(b.Page, "id=\"LC4_P4_\\d+\"[^>]*>(-?\\d+)<").Cast<Match>().Select(m => m.Groups[1].Value)));
            // The first pager link whose id carries a Y suffix, whatever its number.
            b.PostBack(Regex.Match(b.Page, "LC4\\$Y4_\\d+").Value);                // the link to the last page
            Assert.Contains("Sid 26 av 26", b.Page);
            Assert.Contains("Caption text", b.Page);
            // Posts the list page's form with the KR6 button named, as a click on it would.
            b.Submit("KR6", "Clear picture");
            Assert.DoesNotContain("Caption text", b.Page);
        }

        [Fact]
        public void AButtonComputesFromTheTypedValuesAndStates()
        {
            var b = new Browser();
            b.LogIn();
            // Read before the submit, so the expected text carries the date the page filled in,
            // whatever day the test runs.
            string date = b.Field("DP11");
            // "Group1" set to "KR7" picks that radio, and "secret" has 6 characters, which the
            // engine's reply reports.
            b.Submit("KR2", "Ada Lovelace", "KR4", "secret", "KR5", "on", "Group1", "KR7", "KR8", "Blue", "KR20", "Compute");
            Assert.Equal("Ada Lovelace: member yes, size Large, colour Blue, list (none), date " + date
                + ", password 6 characters; row 3 added.", b.Text("KR30"));
            Assert.Matches("C10_3_0[^>]*>3</a>\\s*</td>\\s*<td[^>]*>Ada Lovelace</td>\\s*<td[^>]*>J</td>\\s*<td[^>]*>Blue</td>", b.Page);
            b.Submit("KR5", null, "KR20", "Compute");   // unticked, the name kept
            Assert.StartsWith("Ada Lovelace: member no", b.Text("KR30"));
        }

        [Fact]
        public void EachControlsEventReachesTheEngineAndComesBack()
        {
            var b = new Browser();
            b.LogIn();
            // The event target comes last; the changes set the control's new state in the same
            // post.
            b.PostBack("KR5", "KR5", "on");
            Assert.Equal("Last event: Member on", b.Text("KR32"));
            b.PostBack("KR7", "Group1", "KR7");
            Assert.Equal("Last event: size Large", b.Text("KR32"));
            b.PostBack("KR8", "KR8", "Green");
            Assert.Equal("Last event: colour Green", b.Text("KR32"));
            b.PostBack("9_1");
            Assert.Equal("Last event: list entry Beta", b.Text("KR32"));
            b.PostBack("KR2", "KR2", "Hopper");
            // "Hopper" is 6 letters, as the engine reports back.
            Assert.Equal("Last event: name changed to 'Hopper' (6 letters)", b.Text("KR32"));
            b.PostBack("13,2");
            Assert.Equal("Last event: tab Details", b.Text("KR32"));
            Assert.Matches("<textarea [^>]*name=\"KR17\"", b.Page);
            b.PostBack("LC10$C10_2_0");
            Assert.Equal("Last event: row 2 selected: 2 Linus N Blue", b.Text("KR32"));
            // The query's "|" separator comes back from the engine as a tab inside the message
            // text.
            b.Get("quararix.aspx?dlg=aspmain.d&br=stock|42");           // a broadcast from a web page
            Assert.Equal("Last event: message 'stock\t42'", b.Text("KR32"));
        }

        [Fact]
        public void AMessageBoxAsksTheBrowserAndTheAnswerReachesTheEngine()
        {
            var b = new Browser();
            b.LogIn();
            b.Submit("KR21", "Clear rows");
            Assert.Equal("?Delete all 2 grid rows?", b.Field("Alert"));   // "?" asks (confirm), the page posts 1 or 0
            // Posting "0" in Alert is the answer a confirm gives for No.
            b.Submit("Alert", "0");
            Assert.Equal("Kept 2 row(s).", b.Text("KR30"));
            Assert.Equal("", b.Field("Alert"));
            b.Submit("KR21", "Clear rows");
            b.Submit("Alert", "1");
            Assert.Equal("Deleted 2 row(s).", b.Text("KR30"));
            Assert.DoesNotContain("C10_1_0", b.Page);
        }

        [Fact]
        public void TimerFrameCommandsAndTheAjaxUpdate()
        {
            var b = new Browser();
            b.LogIn();
            b.Submit("KR23", "Timer");
            Assert.Equal("S,1500", b.Field("Timer"));                // the page script waits, then posts TimerElapsed
            b.Submit("TimerElapsed", "1");
            Assert.StartsWith("Timer fired at ", b.Text("KR31"));
            b.Submit("KR24", "Frames");
            Assert.Equal("L,150,quararix.aspx?dlg=aspsecond.d", b.Field("Frames"));
            Assert.Equal("L,24", b.Field("Cmd"));
            b.Submit("CmdArgs", "F24");                               // a frame command delivered to this page
            Assert.Equal("Last event: frame command 24", b.Text("KR32"));
            // Get returns the raw AJAX answer; ajaxdata is the dialog id from the page, then "2"
            // and the text, and 'abc' gives 3 characters and ABC.
            Assert.Equal("KR33|0|Live: 'abc' has 3 characters, upper case ABC.",
                b.Get("quararix.aspx?dlg=aspmain.d&ajax=true&ajaxdata=" + b.Field("DlgId") + ",2,abc"));
        }

        [Fact]
        public void ANewDialogLoadsAndQuitEndsTheApplication()
        {
            var b = new Browser();
            b.LogIn();
            b.Submit("KR22", "Second dialog");
            // The button's answer redirects, so Address is the final URI after the redirect.
            Assert.EndsWith("quararix.aspx?dlg=new", b.Address);
            Assert.Equal("QUARARIX second dialog", b.Title);
            b.Submit("KR3", "12345", "KR4", "Square");
            // 12345 × 12345 = 152399025.
            Assert.Equal("12345 squared is 152399025.", b.Text("KR7"));
            b.Submit("KR5", "Back");
            Assert.Equal("QUARARIX start", b.Title);
            b.Submit("KR25", "Quit");
            Assert.Equal("QUIT", b.Field("Cmd"));                     // the page script goes back to the entry page
        }

        [Fact]
        public void PdaAndPhoneEntriesRenderTheirLayouts()
        {
            // A Windows CE agent, so the entry page sends the browser to the PDA page.
            var pda = new Browser("Mozilla/4.0 (compatible; MSIE 4.01; Windows CE; PPC; 240x320)");
            pda.Get("defpda.aspx");
            // defpda.aspx redirects, and Address shows where the redirect ended.
            Assert.EndsWith("/pda.htm", pda.Address);
            pda.FreshSession();
            pda.LogIn();
            Assert.Equal("QUARARIX start", pda.Title);
            Assert.Contains("css/menu4.css", pda.Page);
            Assert.DoesNotContain("Position:Absolute", pda.Page);      // flowing table layout
            Assert.DoesNotContain("DatePick.js", pda.Page);
            pda.Get("defpda.aspx?debug=1");                            // quararix.aspx without dlg in the live session
            Assert.EndsWith("quararix.aspx?debug=1", pda.Address);
            Assert.Equal("QUARARIX start", pda.Title);
            Assert.Contains(">Start recording</a>", pda.Page);
            try
            {
                // Swaps the phone copy onto 8004; the finally serves the normal copy again for the
                // tests after this one.
                site.Serve(site.PhoneSite);
                var phone = new Browser("Nokia6600/1.0 (4.09.1) SymbianOS/7.0s Series60/2.0 Profile/MIDP-2.0");
                // The phone entry takes the login in its query string instead of a posted form.
                phone.Get("DefPhone.aspx?LOGIN=demo&PASSWD=demo");
                Assert.EndsWith("quararix.aspx?dlg=htlogin.d", phone.Address);
                Assert.Contains("xhtml-mobile10.dtd", phone.Page);
                Assert.Equal("Hello demo.", phone.Text("KR1"));
                phone.Submit("KR2", "Bea", "KR3", "Add");
                // "Bea" has 3 letters; the row number depends on rows other tests added, so only
                // digits are required.
                Assert.Matches("^Added 'Bea' \\(3 letters\\) as row \\d+\\.$", phone.Text("KR6"));
                Assert.Matches("class=\"ListControlTR\"[\\s\\S]*Bea", phone.Page);   // the mobile list control
            }
            finally { site.Serve(site.Site); }
        }

        [Fact]
        public void ThePhoneListShowsOnePageAndItsCheckBoxesReachTheirRows()
        {
            try
            {
                site.Serve(site.PhoneSite);
                var phone = new Browser("Nokia6600/1.0 (4.09.1) SymbianOS/7.0s Series60/2.0 Profile/MIDP-2.0");
                phone.Get("DefPhone.aspx?LOGIN=demo&PASSWD=demo");
                phone.Get("quararix.aspx?dlg=asplist.d&phone=true");   // row 7 selected: page 2 of 5 rows
                Assert.Matches("type=\"file\"[^>]*size=\"20\"", phone.Page);   // the table layout's file field
                Assert.Contains(">Row 6<", phone.Page);
                Assert.Contains(">Row 10<", phone.Page);
                Assert.DoesNotContain(">Row 11<", phone.Page);
                // Ticks the box whose name carries row 8, and the engine answers that row 8 is
                // done.
                phone.Submit("LC4$X4_8_2", "on", "KR5", "Done rows");
                Assert.Equal("Done: 8", phone.Text("KR7"));
            }
            finally { site.Serve(site.Site); }
        }

        [Fact]
        public void SessionEndSendsQuitToTheEngine()
        {
            // Mono raises Session_End on Session.Abandon, not on timeout: a page of the test's own ends the session.
            File.WriteAllText(Path.Combine(site.Site, "end.aspx"), "<%@ Page Language=\"C#\" %><% Session.Abandon(); %>ended");
            var log = new StringWriter();
            TextWriter was = Console.Out;
            // Synchronized because engine threads write while the test thread reads the log.
            Console.SetOut(TextWriter.Synchronized(log));               // the engine stand-in runs in this process
            try
            {
                var b = new Browser();
                b.LogIn();
                Assert.Equal("ended", b.Get("end.aspx"));
                // The backreference \1 requires the same session that sent op 2 to close
                // afterwards.
                var quit = new Regex(@"session (\d+): op 2 -> \d+ bytes\s+session \1 closed");
                // Polls for up to 50 × 100 ms, five seconds, for the engine to log the quit.
                for (int i = 0; i < 50 && !quit.IsMatch(log.ToString()); i++) Thread.Sleep(100);
                Assert.Matches(quit, log.ToString());
            }
            finally { Console.SetOut(was); }
        }

        [Fact]
        public void MsgSendsAFileAsAttachmentAndSystemToolsSwitchesRecording()
        {
            var d = new Browser();
            // msg.aspx answers with the file's contents, checked byte for byte.
            Assert.Equal("QUARARIX sample document.\n", d.Get("msg.aspx?doc=doc/sample.txt"));
            Assert.Contains("attachment;filename=sample.txt", d.Headers);
            var b = new Browser();
            b.LogIn();
            string main = b.Page;
            b.Get("SystemTools.aspx");
            b.PostBack("LinkButton1");
            // Puts the main dialog page back, so Submit posts its form and the engine's answer
            // shows the recording state.
            b.Page = main;
            // No changes: posts the page's own fields unchanged.
            b.Submit();
            Assert.StartsWith("Recording on: ", b.Text("KR34"));
            main = b.Page;
            b.Get("SystemTools.aspx");
            b.PostBack("LinkButton2");
            b.Page = main;
            b.Submit();
            Assert.Equal("Recording off.", b.Text("KR34"));
        }
    }
}
