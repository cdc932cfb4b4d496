/*
 * Tests TickerExport.aspx, served on 8001 from a temp copy of the TelbeRia site while the shipped
 * ticker data stays in the repository. The fixture makes a sibling "-ticker" folder holding an
 * empty demo/nopass company. It adds three sub-folders, each with a copy of the page and a
 * web.config that removes tickerPath, points it at a missing folder, or points it at that sibling
 * folder. Tests call the static Get and read answers with Body: successes are compared byte for
 * byte with the repository's ticker files, and failures are parsed as a TelbeRiaError XML
 * document.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Tests.Shared;
using Xunit;

namespace TelbeRia.Tests
{
    /// <summary>
    /// Serves a copy of 001_TelbeRia/site with tools/serve-site (nginx + fastcgi-mono-server4) on port 8001,
    /// from the repository root as README says, so tickerPath reaches the shipped ticker data. Sub-folders
    /// with their own web.config serve the same page with other settings.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Get builds every URL from this; page paths are relative, with sub-folders such as
        /// "noconfig/".
        /// </summary>
        public const string Url = "http://127.0.0.1:8001/";
        readonly string root, site;

        public SiteFixture()
        {
            root = SiteHost.Root;
            // A fresh GUID keeps each run's copy apart; Dispose deletes it.
            site = Path.Combine(Path.GetTempPath(), "telberia-site-" + Guid.NewGuid().ToString("N"));
            SiteHost.Copy(Path.Combine(root, "001_TelbeRia", "site"), site);
            // The ".." keeps the ticker folder a sibling of the copy; site + "-ticker" in Dispose
            // names the same folder.
            string ticker = Path.Combine(site, "..", Path.GetFileName(site) + "-ticker");
            // demo/nopass stays empty, so the company has no password file to check against.
            Directory.CreateDirectory(Path.Combine(ticker, "demo", "nopass"));
            AddFolder("noconfig", "<remove key=\"tickerPath\" />");
            // The "-none" folder is never created, so this tickerPath never exists.
            AddFolder("badpath", "<add key=\"tickerPath\" value=\"" + ticker + "-none\" />");
            // GetFullPath removes the ".." so web.config holds a plain absolute path.
            AddFolder("otherdata", "<add key=\"tickerPath\" value=\"" + Path.GetFullPath(ticker) + "\" />");
            // Blocks until the page answers; a GET with an empty query is just the warm-up.
            SiteHost.Serve(site, 8001, () => Get("TickerExport.aspx", ""));
        }

        void AddFolder(string name, string setting)
        {
            // Each sub-folder serves the same page with only its own appSettings change.
            string dir = Path.Combine(site, name);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(site, "TickerExport.aspx"), Path.Combine(dir, "TickerExport.aspx"));
            File.WriteAllText(Path.Combine(dir, "web.config"),
                "<configuration><appSettings>" + setting + "</appSettings></configuration>");
        }

        /// <summary>GET (query) or POST (form) to a page; redirects are not followed.</summary>
        public static HttpWebResponse Get(string page, string query, bool post = false)
        {
            // For POST the query goes in the body and the URL gets no '?'; a GET with "" ends in a
            // bare '?'.
            var req = (HttpWebRequest)WebRequest.Create(Url + page + (post ? "" : "?" + query));
            // Redirects are not followed, so a test can read a 302 and its Location itself.
            req.AllowAutoRedirect = false;
            req.Timeout = 60000;
            if (post)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.ASCII.GetBytes(query);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            return (HttpWebResponse)req.GetResponse();
        }

        public static byte[] Body(HttpWebResponse r)
        {
            // Disposing the response here means callers never close it after Body.
            using (r)
            using (var ms = new MemoryStream())
            {
                r.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Points into the repository's shipped data, not the temp copy, which is what the pages
        /// serve when tickerPath is not overridden.
        /// </summary>
        public string TickerFile(string item) => Path.Combine(root, "001_TelbeRia", "ticker", item);

        public void Dispose()
        {
            SiteHost.Run("tools/serve-site", "stop 8001");
            // IOException is ignored, so a folder still in use is left behind instead of failing
            // the run.
            try { Directory.Delete(site, true); Directory.Delete(site + "-ticker", true); } catch (IOException) { }
        }
    }

    public class TickerExportTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;
        public TickerExportTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void CompanyXmlItemWithCompanyPasswordIsReturnedAsXml()
        {
            // post: true sends the item and password in the form body.
            var r = SiteFixture.Get("TickerExport.aspx", "item=demo/acme/quotes.xml&pass=companypass", post: true);
            Assert.Equal("text/xml", r.ContentType);
            Assert.Equal(File.ReadAllBytes(site.TickerFile("demo/acme/quotes.xml")), SiteFixture.Body(r));
        }

        [Fact]
        public void CompanyJpgItemIsReturnedInlineWithItsName()
        {
            var r = SiteFixture.Get("TickerExport.aspx", "item=demo/acme/logo.jpg&pass=companypass");
            Assert.Equal("image/jpeg", r.ContentType);
            // The page sends the header under this spelling; WebHeaderCollection lookups ignore
            // case.
            Assert.Equal("inline;filename=logo.jpg", r.Headers["Content-disposition"]);
            Assert.Equal(File.ReadAllBytes(site.TickerFile("demo/acme/logo.jpg")), SiteFixture.Body(r));
        }

        [Fact]
        public void UserFileWithUserPasswordIsReturned()
        {
            var r = SiteFixture.Get("TickerExport.aspx", "item=demo/users.xml&pass=userpass");
            Assert.Equal("text/xml", r.ContentType);
            Assert.Equal(File.ReadAllBytes(site.TickerFile("demo/users.xml")), SiteFixture.Body(r));
        }

        [Fact]
        public void MissingJpgItemRedirectsToMissingImage()
        {
            var r = SiteFixture.Get("TickerExport.aspx", "item=demo/acme/gone.jpg&pass=companypass");
            Assert.Equal(HttpStatusCode.Found, r.StatusCode);
            Assert.Equal("/Image_missing_coin.jpg", r.Headers["Location"]);
            // Closed before the next request, since Body is not used to read this response.
            r.Close();
            // Requests the path from Location to show that the image the redirect names is really
            // served.
            Assert.Equal("image/jpeg", SiteFixture.Get("Image_missing_coin.jpg", "").ContentType);
        }

        [Theory]
        // The password is checked against the file that guards the item: the company file or the user file.
        [InlineData("", "item=demo/acme/quotes.xml&pass=userpass", "Query", "Incorrect password")]
        [InlineData("", "item=demo/users.xml&pass=companypass", "Query", "Incorrect password")]
        [InlineData("", "item=demo/acme/gone.jpg&pass=wrong", "Query", "Incorrect password")]
        [InlineData("", "item=nobody/users.xml&pass=userpass", "Query", "Signature does not have a ticker folder configured")]
        [InlineData("", "item=users.xml&pass=userpass", "Query", "Incorrect item path, couldn't parse signature")]
        [InlineData("", "item=demo/other/quotes.xml&pass=companypass", "Query", "Specified company does not exist")]
        [InlineData("", "item=demo/acme/gone.xml&pass=companypass", "Query", "Item does not exist")]
        [InlineData("", "item=demo/../demo/users.xml&pass=userpass", "Query", "Item cannot contain '..'")]
        [InlineData("", "pass=userpass", "Query", "You need to specify what item to get")]
        [InlineData("", "item=demo/users.xml&pass=", "Query", "No password specified")]
        [InlineData("noconfig/", "item=demo/users.xml&pass=userpass", "Configuration", "No tickerPath set")]
        [InlineData("badpath/", "item=demo/users.xml&pass=userpass", "Configuration", "tickerPath does not exist (")]
        [InlineData("otherdata/", "item=demo/nopass/a.xml&pass=x", "Configuration", "Specified company does not have a password xml file")]
        public void ErrorsAnswerTelbeRiaError(string folder, string query, string type, string error)
        {
            // The folder prefix chooses the web.config, and with it the tickerPath setting.
            var r = SiteFixture.Get(folder + "TickerExport.aspx", query);
            Assert.Equal("text/xml", r.ContentType);
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(SiteFixture.Body(r)));
            Assert.Equal("TelbeRiaError", doc.DocumentElement.Name);
            Assert.Equal(type, doc.DocumentElement["Type"].InnerText);
            // StartsWith because some messages go on after this text, e.g. the missing path after
            // "tickerPath does not exist (".
            Assert.StartsWith(error, doc.DocumentElement["Error"].InnerText);
        }
    }
}
