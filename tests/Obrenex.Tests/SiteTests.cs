/*
 * Runs one shared copy of the site for all the tests and drives it over HTTP, one Browser per user
 * session. ObrenexSite copies the site into a fresh temp folder, starts it with the serve-obrenex
 * script and waits until the start page answers. Browser keeps its own cookies, posts forms
 * encoded as cp1252 and reads replies the same way. Status and Rows pull the status code and the
 * row count out of a reply. Tests that rewrite web.config or stop the data server on 9100 undo
 * that in finally blocks, because later tests share the same running site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Tests.Shared;
using Xunit;

namespace Obrenex.Tests
{
    /// <summary>
    /// Serves a copy of 005_obrenex/site with 005_obrenex/serve-obrenex (the data server stand-in on 9100,
    /// nginx + fastcgi-mono-server4 on 8005), as README says.
    /// </summary>
    public sealed class ObrenexSite : IDisposable
    {
        /// <summary>
        /// The single ASP.NET entry page; every page of the site is chosen through its fenmero.PAGE
        /// query parameter.
        /// </summary>
        public const string Page = "http://127.0.0.1:8005/udn_fenvodex.aspx";
        /// <summary>
        /// Temp folder holding this fixture's own copy of the site, so tests can rewrite its
        /// web.config without touching the checked-in files.
        /// </summary>
        public readonly string Site;

        public ObrenexSite()
        {
            // A new GUID per fixture keeps parallel or leftover runs from sharing a folder.
            Site = Path.Combine(Path.GetTempPath(), "obrenex-site-" + Guid.NewGuid().ToString("N"));
            SiteHost.Copy(Path.Combine(SiteHost.Root, "005_obrenex", "site"), Site);
            Start();
        }

        public void Start()
        {
            // Also called again after a test rewrites web.config, so that the site is served with
            // the changed settings.
            SiteHost.Run("005_obrenex/serve-obrenex", "start " + Site);
            // Blocks until a fresh session can fetch the start page, so no test runs before the
            // site answers.
            SiteHost.WaitFor(() => new Browser().Get("h_ix1.htm"));
        }

        public void Dispose()
        {
            SiteHost.Run("005_obrenex/serve-obrenex", "stop");
            // Only IOException is swallowed, so a folder that is still locked stays behind instead
            // of failing teardown.
            try { Directory.Delete(Site, true); } catch (IOException) { }
        }
    }

    /// <summary>One browser session (its own cookies).</summary>
    public class Browser
    {
        /// <summary>
        /// Needed on .NET Core only after a code-pages provider is registered; used both for
        /// URL-encoding form values and for decoding replies.
        /// </summary>
        static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);
        /// <summary>
        /// Shared by every request of this instance, so a login's session cookie carries over to
        /// its later Get, Open and Post calls.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();

        public string Get(string page, string query = "")
        {
            // query is appended as it is, so it must start with "&", e.g. "&$ID=3".
            return Send(ObrenexSite.Page + "?fenmero.PAGE=" + page + query, null);
        }

        public string Open(string path)
        {
            return Send("http://127.0.0.1:8005/" + path, null);
        }

        /// <summary>
        /// pairs alternate name and value; each is URL-encoded in cp1252 and the result is joined
        /// as "name=value&amp;name=value".
        /// </summary>
        public string Post(params string[] pairs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pairs.Length; i += 2)
                sb.Append(i == 0 ? "" : "&").Append(HttpUtility(pairs[i])).Append('=').Append(HttpUtility(pairs[i + 1]));
            return Send(ObrenexSite.Page, sb.ToString());
        }

        static string HttpUtility(string s) { return System.Web.HttpUtility.UrlEncode(s, Cp1252); }

        string Send(string url, string form)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.CookieContainer = cookies;
            req.UserAgent = "Mozilla/5.0 (X11; Linux x86_64)";
            req.Timeout = 30000;
            if (form != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // The body is already URL-encoded, so it holds only ASCII.
                byte[] body = Encoding.ASCII.GetBytes(form);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            // GetResponse throws WebException on an HTTP error status, which fails the calling
            // test.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Cp1252))
                return r.ReadToEnd();
        }

        /// <summary>The login form's transport encoding (script/login.js), which the page's decryptLogin undoes.</summary>
        public static string Encode(string s)
        {
            // Code points in this list are sent unshifted.
            int[] keep = { 196, 197, 198, 214, 216, 220, 228, 229, 230, 246, 248, 252 };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int t = s[i];
                if (Array.IndexOf(keep, t) < 0)
                {
                    // Each character is shifted by length minus length mod (i+1): for "ab", 'a'
                    // (97) becomes 97+2-0 = 99 and 'b' (98) becomes 98+2-0 = 100, giving
                    // "&#099;&#100;".
                    t += s.Length - s.Length % (i + 1);
                    // A shifted value that would land in the keep list is moved down by 95
                    // instead.
                    if (Array.IndexOf(keep, t) >= 0) t -= 95;
                }
                // Padded to at least three digits; codes above 999 take more.
                sb.Append("&#").Append(t.ToString("000")).Append(';');
            }
            return sb.ToString();
        }

        public string Login(string page, string name, string password, params string[] more)
        {
            // The encoded name and password are URL-encoded again by Post, so "&#" goes out as
            // "%26%23".
            List<string> p = new List<string> { "fenmero.PAGE", page, "fenmero.ACTION", "login", "login_NAME", Encode(name), "login_PASSWORD", Encode(password) };
            p.AddRange(more);
            return Post(p.ToArray());
        }

        /// <summary>
        /// Returns the text after the "showSys_STAT('" marker (14 characters) up to the next
        /// semicolon, or null when the page has no such call.
        /// </summary>
        public static string Status(string html)
        {
            int i = html.IndexOf("showSys_STAT('");
            return i < 0 ? null : html.Substring(i + 14, html.IndexOf(';', i) - i - 14);
        }

        public static int Rows(string html)
        {
            int n = 0;
            // Searching again from i + 1 counts each occurrence once.
            for (int i = html.IndexOf("class=\"row\""); i >= 0; i = html.IndexOf("class=\"row\"", i + 1)) n++;
            return n;
        }
    }

    /// <summary>
    /// The fixture is created once for the whole class, so every test here runs against the same
    /// server process and site folder.
    /// </summary>
    public class SiteTests : IClassFixture<ObrenexSite>
    {
        readonly ObrenexSite site;
        public SiteTests(ObrenexSite site) { this.site = site; }

        [Fact]
        public void RendersARecordPageFilledFromTheServer()
        {
            Browser b = new Browser();
            // Logging in and asking for the list page happen in one POST.
            string html = b.Login("h_list.htm", "anna", "anna1");
            Assert.Null(Browser.Status(html));
            Assert.Contains("<BASE HREF=\"http://127.0.0.1:8005/t/\" />", html);
            Assert.Equal(5, Browser.Rows(html)); // COUNT="5" of the 7 items, ordered by name
            Assert.Contains("<tr class=\"row\"><td>1</td><td class=\"name\">Banan</td><td>BANAN</td><td>       3</td>\n<td>slut</td>", html);
            Assert.Contains("<td class=\"name\">Citron</td><td>CITRON</td><td>       6</td>\n<td>i lager</td>", html);
            Assert.Contains("<td class=\"name\">Dadel</td><td>DADEL</td><td>      25</td>\n<td>-</td>", html);
            // The item link and the hidden multi-value fields are checked together: row 2 of the
            // list carries record KEY 3.
            Assert.Contains("<A HREF=\"../udn_fenvodex.aspx?fenmero.PAGE=h_item.htm&$ID=3\">visa</A>", html);
            Assert.Contains("<INPUT TYPE=\"hidden\" NAME=\"$ID(2)\" VALUE=\"3\">", html);
            // the link's page: one record by KEY
            string item = b.Get("h_item.htm", "&$ID=3");
            Assert.Contains("<h1 class=\"name\">Citron</h1>", item);
            Assert.Contains("<p>Pris 6 &middot; Lager 15</p>", item);
            // the tree section
            string tree = b.Get("h_tree.htm");
            Assert.Contains("<ul class=\"treeviewmenu\"><li>Artiklar<ul><li><a href=\"1.1\">Lista</a></li>", tree);
            Assert.Contains("<ul class=\"wordlist\"><li><a href=\"1.1\">Lista</a></li><li><a href=\"2.2\">Logga ut</a></li>", tree);
        }

        [Fact]
        public void LoginWrongPasswordLoginRequiredAndLogout()
        {
            Browser b = new Browser();
            // A wrong password returns a status code instead of the list.
            Assert.Equal("0801", Browser.Status(b.Login("h_list.htm", "anna", "nope")));
            Assert.Contains("name=\"login_PASSWORD\"", b.Get("h_ix1.htm")); // the start page needs no login
            string refused = b.Get("h_list.htm"); // the refused login did not log the session in
            Assert.Equal("0802", Browser.Status(refused));
            Assert.Contains("<script src=\"script/uj_ln_sv.js\"></script>", refused);
            Assert.Equal(5, Browser.Rows(b.Login("h_list.htm", "bertil", "b3rtil")));
            Assert.Equal(5, Browser.Rows(b.Get("h_list.htm")));
            // Logout is an action on any page; the start page shows the login form again.
            Assert.Contains("name=\"login_NAME\"", b.Get("h_ix1.htm", "&fenmero.ACTION=logout"));
            Assert.Equal("0802", Browser.Status(b.Get("h_list.htm")));
        }

        [Fact]
        public void ServerErrorsShowTheErrorPageWithTheirCode()
        {
            Browser b = new Browser();
            b.Login("h_ix1.htm", "anna", "anna1");
            Assert.Equal(2, Browser.Rows(b.Get("h_report.htm", "&$TABLE=orders")));
            // Each $TABLE value makes the data server answer differently, each with its own status
            // code.
            Assert.Equal("0901", Browser.Status(b.Get("h_report.htm", "&$TABLE=nosuch")));  // error reply
            Assert.Equal("0902", Browser.Status(b.Get("h_report.htm", "&$TABLE=slow")));    // timeout reply
            // Stops the data server; the finally block starts it again so the later assertion and
            // other tests find it running.
            SiteHost.Run("stubs/ObrenexServer/start", "stop 9100");
            try
            {
                Assert.Equal("0903", Browser.Status(b.Get("h_list.htm")));                 // server down
            }
            finally
            {
                SiteHost.Run("stubs/ObrenexServer/start", "9100");
            }
            // Proves the site reconnects once the data server is back.
            Assert.Equal(5, Browser.Rows(b.Get("h_list.htm")));
        }

        [Fact]
        public void MultiValueSessionValuesDynacountAndLanguage()
        {
            Browser b = new Browser();
            // Extra pairs after the login fields are posted with it; sess.who is stored in the
            // session.
            b.Login("h_ix1.htm", "anna", "anna1", "sess.who", "Anna A");
            // multivalue names the per-row fields, multiValueRow the key field; rows 4 and 5 are
            // posted with their indexed $ID and $QTY values.
            string html = b.Post("fenmero.PAGE", "h_list.htm", "fenmero.ACTION", "update", "multivalue", "$ID,$QTY", "multiValueRow", "$ID",
                "$ID(4)", "5", "$QTY(4)", "11", "$ID(5)", "6", "$QTY(5)", "12");
            Assert.Contains("<INPUT TYPE=\"hidden\" NAME=\"$ID(4)\" VALUE=\"5\"><INPUT TYPE=\"text\" NAME=\"$QTY(4)\" VALUE=\"11\">", html);
            Assert.Contains("<INPUT TYPE=\"hidden\" NAME=\"$ID(5)\" VALUE=\"6\"><INPUT TYPE=\"text\" NAME=\"$QTY(5)\" VALUE=\"12\">", html);
            Assert.Contains("<p id=\"who\">Anna A</p>", html); // sess.who kept in the session
            // dynacount_items is remembered for the session: 2 shows 2 rows and a later request
            // without it still shows 2, until "off" brings back all 5.
            Assert.Equal(2, Browser.Rows(b.Get("h_list.htm", "&use_dynacount=1&dynacount_items=2")));
            Assert.Equal(2, Browser.Rows(b.Get("h_list.htm", "&use_dynacount=1")));
            Assert.Equal(5, Browser.Rows(b.Get("h_list.htm", "&use_dynacount=1&dynacount_items=off")));
            Assert.Equal(5, Browser.Rows(b.Get("h_list.htm", "&use_dynacount=1")));
            b.Get("h_list.htm", "&sess.lang=en"); // the page's own LANG stays its own
            // fenmero.LANGUAGE switches the texts, unlike the sess.lang value set above.
            string en = b.Get("h_list.htm", "&fenmero.LANGUAGE=en");
            Assert.Contains("<h1>Items</h1>", en);
            Assert.Contains("<td>sold out</td>", en);
            Assert.Contains("value=\"Save\"", en);
            Assert.Contains("<p>Price 3 &middot; Stock 0</p>", b.Get("h_item.htm", "&$ID=2")); // kept for the session
            Assert.Contains("<h1>Artiklar</h1>", b.Get("h_list.htm", "&fenmero.LANGUAGE=sv"));
        }

        [Fact]
        public void ShowErrShowsThePageParameterAsText()
        {
            // The page value decodes to "<b>no such page</b>" and must come back HTML-escaped, not
            // as markup.
            Assert.Equal("<span id=\"errorpage\">&lt;b&gt;no such page&lt;/b&gt;</span>", new Browser().Get("", "&action=showerr&page=%3Cb%3Eno+such+page%3C%2Fb%3E").Trim());
        }

        [Fact]
        public void APageWithoutUserAgentIsServed()
        {
            // WebClient adds no User-Agent header unless one is set.
            using (WebClient w = new WebClient()) // sends no User-Agent
                Assert.Contains("name=\"login_PASSWORD\"", w.DownloadString(ObrenexSite.Page + "?fenmero.PAGE=h_ix1.htm"));
        }

        [Fact]
        public void PaymentReportIsForwardedAndAnswered()
        {
            Browser b = new Browser();
            // The same report sent as GET gets an empty body and changes no order, as the orders
            // table below shows.
            Assert.Equal("", b.Get("", "&action=payreport&fenmero.ACTION=cart.ORDERBET&$DT_NR=9&$ORDER_ID=1001").Trim()); // not a POST: refused
            Assert.Contains("<!-- VerifyEasy_response:_OK -->", b.Post("action", "payreport", "fenmero.ACTION", "cart.ORDERBET", "$DT_NR", "555", "$ORDER_ID", "1002"));
            // The orders report shows 1001 still unpaid and 1002 paid by the POST above.
            string orders = b.Login("h_report.htm", "anna", "anna1", "$TABLE", "orders");
            Assert.Contains("<td>1001</td><td>3</td><td>60</td><td>-</td>", orders);
            Assert.Contains("<td>1002</td><td>5</td><td>24</td><td>betald</td>", orders);
        }

        [Fact]
        public void KeptConnectionWithCryptTalksToTheServer()
        {
            // The config is edited as plain text; if a searched string is absent the replace does
            // nothing and the test runs with the old settings.
            string config = Path.Combine(site.Site, "web.config"), original = File.ReadAllText(config);
            File.WriteAllText(config, original.Replace("\"KeepConnection\" value=\"false\"", "\"KeepConnection\" value=\"true\"")
                .Replace("\"crypt\" value=\"0\"", "\"crypt\" value=\"1\""));
            // Restarts the site so it serves with the changed web.config.
            site.Start();
            try
            {
                Browser b = new Browser();
                Assert.Equal("0801", Browser.Status(b.Login("h_list.htm", "anna", "nope")));
                Assert.Equal(5, Browser.Rows(b.Login("h_list.htm", "anna", "anna1")));
                Assert.Contains("<h1 class=\"name\">Citron</h1>", b.Get("h_item.htm", "&$ID=3"));
                SiteHost.Run("stubs/ObrenexServer/start", "stop 9100");
                try
                {
                    Assert.Equal("0903", Browser.Status(b.Get("h_list.htm")));
                }
                finally
                {
                    SiteHost.Run("stubs/ObrenexServer/start", "9100");
                }
                // After the data server restarts, the site has to open a new connection instead of
                // using the old one.
                Assert.Equal(5, Browser.Rows(b.Get("h_list.htm"))); // the kept connection is made anew
            }
            finally
            {
                // Restores the config and restarts, so later tests in the class see the usual
                // settings.
                File.WriteAllText(config, original);
                site.Start();
            }
        }

        [Fact]
        public void SessionEndLogsTheSessionOutOfTheRegister()
        {
            // This Mono never times InProc sessions out (its cache's expiry timer stays stopped), so a test
            // page ends the session the way a timeout would: Session.Abandon raises Global.Session_End.
            string config = Path.Combine(site.Site, "web.config"), original = File.ReadAllText(config);
            // A limit of one session makes the second browser's request hit the full register.
            File.WriteAllText(config, original.Replace("key=\"maxsessions\" value=\"50\"", "key=\"maxsessions\" value=\"1\""));
            // The test page is written into the site copy only; the folder is deleted when the
            // fixture is disposed.
            File.WriteAllText(Path.Combine(site.Site, "end.aspx"), "<%@ Page Language=\"C#\" %><% Session.Abandon(); %>ended");
            site.Start();
            try
            {
                Browser a = new Browser(), b = new Browser();
                Assert.Equal(5, Browser.Rows(a.Login("h_list.htm", "anna", "anna1")));
                Assert.Equal("0905", Browser.Status(b.Get("h_list.htm"))); // the register is full
                Assert.Equal("ended", a.Open("end.aspx"));
                // After a's session ends, b is no longer refused for a full register but asked to
                // log in.
                Assert.Equal("0802", Browser.Status(b.Get("h_list.htm"))); // a's session left it
                Assert.Equal("0802", Browser.Status(a.Get("h_list.htm")));
            }
            finally
            {
                File.WriteAllText(config, original);
                // end.aspx stays in the site copy, but nothing else requests it.
                site.Start();
            }
        }
    }
}
