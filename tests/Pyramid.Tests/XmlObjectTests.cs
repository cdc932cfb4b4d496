/*
 * Tests Pyramid's XmlObject, a cursor over one XML document: loading with error reporting, moving
 * by name, index, mark, stack and XPath, editing, schema validation, XSLT, saving with an
 * encoding, and wrapping and unwrapping SOAP envelopes. SoapEndpoint is a class fixture: an
 * HttpListener on a fixed local port that serves one request at a time on a background thread. It
 * picks its reply by searching the raw request body for an operation name and records the
 * SOAPAction header and content type. SoapCallTests share one endpoint, so those recorded values
 * describe the most recent call.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Pyramid;
using Xunit;

namespace Pyramid.Tests
{
    public class XmlObjectTests
    {
        const string Ns = "urn:t";

        [Fact]
        public void LoadMoveAndEdit()
        {
            var x = new XmlObject();
            // A successful load does not place the cursor; MoveToRoot comes first, then moves go
            // down from there.
            Assert.True(x.LoadXml("<a><b>1</b><c/></a>"));
            Assert.True(x.MoveToRoot());
            Assert.True(x.MoveToChild("c"));
            x.Text = "2";
            Assert.Contains("<c>2</c>", x.DocumentXml);
        }

        [Fact]
        public void AssemblyInformationTellsTheBuildTime()
        {
            // A deterministic build leaves a hash where the linker timestamp belongs.
            string info = new XmlObject().AssemblyInformation;
            // Parses what follows "Timestamp: ", whose length is 11 characters.
            DateTime stamp = DateTime.Parse(info.Substring(info.IndexOf("Timestamp: ") + 11));
            DateTime written = File.GetLastWriteTime(typeof(XmlObject).Assembly.Location);
            // The stamp may be up to an hour later than the file's write time, or up to 24 hours
            // earlier.
            Assert.InRange((written - stamp).TotalHours, -1, 24);
        }

        [Fact]
        public void ValidateTransformAndSave()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pyramid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The schema allows a root a in urn:t holding one or two int elements named n.
                File.WriteAllText(Path.Combine(dir, "s.xsd"), "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:t' "
                    + "elementFormDefault='qualified'><xs:element name='a'><xs:complexType><xs:sequence><xs:element name='n' type='xs:int' "
                    + "maxOccurs='2'/></xs:sequence></xs:complexType></xs:element></xs:schema>");
                // The stylesheet writes "sum=" followed by the sum of all n elements.
                File.WriteAllText(Path.Combine(dir, "t.xsl"), "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' "
                    + "xmlns:t='urn:t'><xsl:output method='text'/><xsl:template match='/'>sum=<xsl:value-of select='sum(//t:n)'/></xsl:template></xsl:stylesheet>");
                var x = new XmlObject();
                Assert.True(x.LoadXml("<a xmlns='urn:t'><n>1</n></a>"));
                Assert.True(x.AddSchema(Path.Combine(dir, "s.xsd")));
                // Adding the same schema again still succeeds.
                Assert.True(x.AddSchema(Path.Combine(dir, "s.xsd")));
                Assert.True(x.Validate());
                Assert.Equal("", x.ValidationMessages);
                x.MoveToRoot();
                // Appends an n holding "x", which is not an int, so validation fails with exactly
                // one message.
                x.AppendChild("n", "x");
                Assert.False(x.Validate());
                // One message per fault, in Swedish: the handler is attached once however often a schema is added.
                Assert.StartsWith("Fel: ", x.ValidationMessages);
                Assert.Single(x.ValidationMessages.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                // Removes the second element child, the invalid one; with the "2" added next the
                // sum becomes 1 + 2 = 3.
                Assert.True(x.RemoveChild(1));
                x.AppendChild("n", "2");
                Assert.True(x.Validate());

                Assert.True(x.Transform(Path.Combine(dir, "t.xsl"), Path.Combine(dir, "out.txt")));
                Assert.Equal("sum=3", File.ReadAllText(Path.Combine(dir, "out.txt")));
                // A missing stylesheet returns false and sets ErrorMessage instead of throwing.
                Assert.False(x.Transform(Path.Combine(dir, "none.xsl"), Path.Combine(dir, "out2.txt")));
                Assert.NotEqual("", x.ErrorMessage);

                // Saved as ISO-8859-1; reloading gives the same document, and the declaration
                // names that encoding.
                Assert.True(x.Save(Path.Combine(dir, "out.xml"), "iso-8859-1"));
                var y = new XmlObject();
                Assert.True(y.Load(Path.Combine(dir, "out.xml")));
                Assert.Equal(x.DocumentXml, y.DocumentXml);
                Assert.Contains("encoding=\"iso-8859-1\"", File.ReadAllText(Path.Combine(dir, "out.xml")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LoadErrorsAreReported()
        {
            var x = new XmlObject();
            Assert.False(x.LoadXml("<a>\n <b></a>"));
            Assert.Equal(2, x.ErrorLineNumber);
            Assert.NotEqual("", x.ErrorMessage);
            Assert.False(x.MoveToRoot());
            // A successful load clears the message and the line number.
            Assert.True(x.LoadXml("<a/>"));
            Assert.Equal("", x.ErrorMessage);
            Assert.Equal(0, x.ErrorLineNumber);
        }

        [Fact]
        public void NavigationMatchesNamesAndCountsElementsOnly()
        {
            var x = new XmlObject();
            // Under the root are a comment, text and four elements; only the elements are counted.
            x.LoadXml("<r xmlns:p='urn:p'><!--c-->text<p:i>1</p:i><i>2</i><q:i xmlns:q='urn:p'>3</q:i><j/></r>");
            x.MoveToRoot();
            Assert.Equal(4, x.ChildrenCount);
            // The unprefixed name matches the first element whose local name is i, here p:i.
            Assert.True(x.MoveToChild("i"));
            Assert.Equal("1", x.Text);
            // "q:i" matches the third element; after it comes only j, so a search for "i" fails.
            Assert.True(x.MoveToNextNamedSibling("q:i"));
            Assert.Equal("3", x.Text);
            Assert.False(x.MoveToNextNamedSibling("i"));
            // Previous-sibling moves count elements only and skip text and comments.
            Assert.True(x.MoveToPreviousSibling());
            Assert.Equal("2", x.Text);
            x.MoveToParent();
            Assert.True(x.MoveToChild("p:i"));
            Assert.Equal("urn:p", x.NamespaceURI);
            x.MoveToParent();
            Assert.True(x.MoveToLastChild());
            Assert.Equal("j", x.Name);
            Assert.False(x.MoveToFirstChild());

            // Index 1 is the second element, whatever comments and text come before it.
            x.MoveToRoot();
            // Index 1 is the element i; after this insert the elements are p:i, k, i, q:i, j.
            Assert.True(x.InsertBeforeChild(1, "k", "x"));
            // Index 4 is j, so l is added at the end; the root now has six elements.
            Assert.True(x.InsertAfterChild(4, "l", "y"));
            // Index 6 is past the last element index, 5, so the insert is refused.
            Assert.False(x.InsertAfterChild(6, "m", ""));
            Assert.True(x.RemoveChild(0));
            Assert.Equal("<r xmlns:p=\"urn:p\"><!--c-->text<k>x</k><i>2</i><q:i xmlns:q=\"urn:p\">3</q:i><j /><l>y</l></r>", x.CurrentXml);

            // After these edits the cursor stands on no element, so moves fail and ChildrenCount
            // reports -1.
            Assert.False(x.MoveToParent());
            Assert.False(x.MoveToChild("i"));
            Assert.Equal(-1, x.ChildrenCount);
        }

        [Fact]
        public void MarksStackAndXPathMoveTheCursor()
        {
            var x = new XmlObject();
            x.LoadXml("<a xmlns='urn:t'><b><c>1</c></b><b><c>2</c></b></a>");
            x.MoveToRoot();
            // The path t:b[2]/t:c, with prefix t named by the second argument, selects the c in
            // the second b.
            Assert.True(x.SelectSingleElement("t:b[2]/t:c", "t"));
            Assert.Equal("2", x.Text);
            x.SetMark("m");
            // Push saves the cursor; the first Pop restores it, and a second Pop on the empty
            // stack returns false.
            x.Push();
            x.MoveToRoot();
            x.SetMark("root");
            Assert.True(x.MoveToMark("m"));
            Assert.Equal("2", x.Text);
            x.MoveToRoot();
            Assert.True(x.Pop());
            Assert.Equal("2", x.Text);
            Assert.False(x.Pop());
            Assert.False(x.MoveToMark("none"));
            Assert.False(x.MoveToParent());
            Assert.True(x.MoveToMark("root"));
            // A failed select leaves the cursor on the root that the mark moved it to.
            Assert.False(x.SelectSingleElement("t:x", "t"));
            Assert.Equal("a", x.LocalName);
        }

        [Fact]
        public void EditingKeepsNamespacesAndTheSingleRoot()
        {
            var x = new XmlObject();
            x.SetRoot("p:a", Ns);
            Assert.True(x.AppendChild("p:b", "1"));
            // An empty namespace gives c no namespace, so it is written with no prefix or xmlns.
            Assert.True(x.AppendChildWithNamespace("c", "", "2"));
            // An unprefixed name takes the root's namespace, so z is written with xmlns="urn:t".
            Assert.True(x.PrependChild("z", "0"));
            // Inserting beside the root is refused, because a document has only one root element.
            Assert.False(x.InsertBeforeCurrent("y", ""));
            Assert.True(x.AppendChildXml("<d>3</d>"));
            // A malformed fragment is refused.
            Assert.False(x.AppendChildXml("<d>"));
            x.MoveToChild("b");
            x.SetAttributeWithNamespace("q:k", "urn:q", "v");
            // e is created with the root's namespace; MoveToLastCreated reaches it, and
            // DeleteCurrent then removes it and moves the cursor to p:a.
            Assert.True(x.InsertAfterCurrent("e", "4"));
            x.MoveToLastCreated();
            Assert.Equal(Ns, x.NamespaceURI);
            x.DeleteCurrent();
            Assert.Equal("p:a", x.Name);
            Assert.Equal("<p:a xmlns:p=\"urn:t\"><z xmlns=\"urn:t\">0</z><p:b q:k=\"v\" xmlns:q=\"urn:q\">1</p:b><c>2</c><d>3</d></p:a>",
                x.CurrentXml);
            // Deleting the root leaves the document with no root.
            x.DeleteCurrent();
            Assert.False(x.HasRoot);
        }

        [Fact]
        public void WrapAndUnwrapSoapEnvelope()
        {
            var x = new XmlObject();
            x.LoadXml("<Op xmlns='urn:t'/>");
            Assert.True(x.WrapIntoSOAPEnvelope());
            // Wrapping twice still gives one Envelope with one child, its Body.
            Assert.True(x.WrapIntoSOAPEnvelope());
            x.MoveToRoot();
            Assert.Equal("soap:Envelope", x.Name);
            Assert.Equal(1, x.ChildrenCount);
            Assert.True(x.MoveToChild("soap:Body"));
            Assert.True(x.MoveToChild("Op"));
            var y = new XmlObject();
            y.LoadXml("<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope'><s:Header><h>1</h></s:Header><s:Body><r/></s:Body></s:Envelope>");
            // The 1.1 unwrap refuses a 1.2 envelope, which the 1.2 unwrap then accepts.
            Assert.False(y.UnwrapSOAPEnvelope());
            Assert.True(y.UnwrapSOAPEnvelope12());
            y.MoveToRoot();
            Assert.Equal("r", y.Name);
            // The header's children come back as a separate XmlObject, reachable from its own
            // root.
            XmlObject h = y.SOAPHeaderFromUnwrap;
            Assert.True(h.MoveToRoot());
            Assert.True(h.MoveToChild("h"));
        }
    }

    /// <summary>A SOAP endpoint on 127.0.0.1:8031 answering by the request's operation name.</summary>
    public sealed class SoapEndpoint : IDisposable
    {
        /// <summary>
        /// A fixed port: the fixture fails to start if another process is listening on it.
        /// </summary>
        public const string Url = "http://127.0.0.1:8031/soap/";
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Written by the listener thread and read by the tests after the call has returned.
        /// </summary>
        public string LastAction, LastContentType;

        public SoapEndpoint()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // Dispose closes the listener, which makes GetContext throw and ends this loop.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // A 1.1 call carries its action in the SOAPAction header; a 1.2 call carries it in
                // the content type.
                LastAction = c.Request.Headers["SOAPAction"];
                LastContentType = c.Request.ContentType;
                // {0} takes an optional header and {1} the body content.
                string env11 = "<e:Envelope xmlns:e='http://schemas.xmlsoap.org/soap/envelope/'>{0}<e:Body>{1}</e:Body></e:Envelope>";
                string env12 = "<e:Envelope xmlns:e='http://www.w3.org/2003/05/soap-envelope'><e:Body>{1}</e:Body></e:Envelope>";
                string type = "text/xml; charset=utf-8", answer;
                int status = 500;
                // Matching is by substring: "<Fail xmlns" with its space does not match "<Fail12".
                if (body.Contains("<Ok"))
                {
                    status = 200;
                    answer = string.Format(env11, "<e:Header><Session>7</Session></e:Header>", "<OkResponse xmlns='urn:t'>\u00e5</OkResponse>");
                }
                else if (body.Contains("<Plain"))
                {
                    status = 200;
                    type = "text/xml";
                    // The reply has no charset, so the client must decode it from the utf-8 XML
                    // declaration.
                    answer = "<?xml version='1.0' encoding='utf-8'?><r>\u00e5</r>";
                }
                else if (body.Contains("<Fail xmlns"))
                    answer = string.Format(env11, "", "<e:Fault><faultcode>e:Server</faultcode><faultstring>Broken</faultstring></e:Fault>");
                else if (body.Contains("<Fail12"))
                {
                    type = "application/soap+xml; charset=utf-8";
                    answer = string.Format(env12, "", "<e:Fault><e:Code><e:Value>e:Receiver</e:Value></e:Code><e:Reason><e:Text xml:lang='en'>Broken 1.2</e:Text></e:Reason></e:Fault>");
                }
                else { type = "text/html"; answer = "<html>Server error</html>"; }
                // Every reply is sent as UTF-8 bytes, whatever content type is declared.
                byte[] b = Encoding.UTF8.GetBytes(answer);
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    public class SoapCallTests : IClassFixture<SoapEndpoint>
    {
        readonly SoapEndpoint endpoint;
        public SoapCallTests(SoapEndpoint endpoint) { this.endpoint = endpoint; }

        static XmlObject Request(string xml)
        {
            var x = new XmlObject();
            Assert.True(x.LoadXml(xml));
            return x;
        }

        [Fact]
        public void CallAndUnwrapAnswer()
        {
            XmlObject x = Request("<Ok xmlns='urn:t/'/>");
            x.WrapIntoSOAPEnvelope();
            XmlObject answer = x.CallSOAPService(SoapEndpoint.Url);
            // The action is the quoted namespace with the operation name appended; here the
            // namespace already ends in '/'.
            Assert.Equal("\"urn:t/Ok\"", endpoint.LastAction);
            Assert.StartsWith("text/xml", endpoint.LastContentType);
            Assert.True(answer.UnwrapSOAPEnvelope());
            Assert.False(answer.IsFault);
            answer.MoveToRoot();
            Assert.Equal("OkResponse", answer.Name);
            Assert.Equal("\u00e5", answer.Text);
            XmlObject header = answer.SOAPHeaderFromUnwrap;
            header.MoveToRoot();
            Assert.True(header.MoveToChild("Session"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnswerWithoutCharsetIsDecodedByItsDeclaration(bool soap12)
        {
            XmlObject x = Request("<Plain xmlns='urn:t'/>");
            if (soap12) x.WrapIntoSOAPEnvelope12(); else x.WrapIntoSOAPEnvelope();
            XmlObject answer = soap12 ? x.CallSOAPService12(SoapEndpoint.Url) : x.CallSOAPService(SoapEndpoint.Url);
            // A null answer marks a failed call, with the reason in the request's ErrorMessage.
            Assert.True(answer != null, x.ErrorMessage);
            answer.MoveToRoot();
            Assert.Equal("\u00e5", answer.Text);
        }

        [Fact]
        public void FaultsComeBackAsDocumentsAndOtherErrorsAsNull()
        {
            XmlObject x = Request("<Fail xmlns='urn:t'/>");
            x.WrapIntoSOAPEnvelope();
            XmlObject fault = x.CallSOAPService(SoapEndpoint.Url);
            Assert.True(fault != null, x.ErrorMessage);
            // The namespace has no trailing slash, yet the action still reads "urn:t/Fail", so a
            // '/' is added between the two parts.
            Assert.Equal("\"urn:t/Fail\"", endpoint.LastAction);
            Assert.True(fault.UnwrapSOAPEnvelope());
            Assert.True(fault.IsFault);
            fault.MoveToRoot();
            Assert.True(fault.MoveToChild("faultstring"));
            Assert.Equal("Broken", fault.Text);

            XmlObject y = Request("<Fail12 xmlns='urn:t'/>");
            y.WrapIntoSOAPEnvelope12();
            XmlObject fault12 = y.CallSOAPService12(SoapEndpoint.Url);
            Assert.True(fault12 != null, y.ErrorMessage);
            // For 1.2 the action travels as an action parameter of the content type.
            Assert.Contains("action=\"urn:t/Fail12\"", endpoint.LastContentType);
            Assert.True(fault12.UnwrapSOAPEnvelope12());
            Assert.True(fault12.IsFault);
            Assert.Equal("Broken 1.2", fault12.FaultInformation);

            XmlObject z = Request("<Html/>");
            z.WrapIntoSOAPEnvelope();
            // An HTML 500 reply gives null with the status in ErrorMessage, as do an unwrapped
            // request and an unreachable port.
            Assert.Null(z.CallSOAPService(SoapEndpoint.Url));
            Assert.Contains("500", z.ErrorMessage);
            Assert.Null(Request("<NotWrapped/>").CallSOAPService(SoapEndpoint.Url));
            Assert.Null(z.CallSOAPService("http://127.0.0.1:1/"));
        }
    }
}
