using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Pyramid.Example
{
    /// <summary>
    /// Uses Pyramid.XmlObject as a caller would.
    ///   PyramidExample.exe URL          edits, validates, transforms and saves order.xml, then calls the
    ///                                   SOAP service at URL once for a price and once for a fault
    ///   PyramidExample.exe serve PREFIX  the SOAP service to call: one operation, GetPrice, on PREFIX
    /// </summary>
    static class Program
    {
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Prices = "urn:example:prices";

        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "serve") { Serve(args[1]); return 0; }
            if (args.Length != 1) { Console.Error.WriteLine("usage: PyramidExample.exe URL | serve PREFIX"); return 2; }
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var order = new XmlObject();
            Console.WriteLine(order.AssemblyInformation);

            // Load, move and edit.
            if (!order.Load(Path.Combine(dir, "order.xml"))) return Fail(order);
            order.MoveToRoot();
            order.MoveToChild("item");
            order.MoveToNextNamedSibling("item");
            order.SetAttribute("qty", "3");
            order.MoveToParent();
            order.AppendChild("item", "Washer");
            order.MoveToLastCreated();
            order.SetAttribute("sku", "C3");
            order.SetAttribute("qty", "10");
            order.MoveToParent();
            Console.WriteLine("Elements in order: " + order.ChildrenCount);

            // Validate against the schema; a bad quantity shows the messages.
            if (!order.AddSchema(Path.Combine(dir, "order.xsd"))) return Fail(order);
            Console.WriteLine("Valid: " + order.Validate());
            order.SetAttribute("id", "none");
            Console.Write("Valid with id=none: " + order.Validate() + "\n" + order.ValidationMessages);
            order.SetAttribute("id", "1001");

            // Transform and save.
            string text = Path.Combine(dir, "order.txt"), saved = Path.Combine(dir, "order-saved.xml");
            if (!order.Transform(Path.Combine(dir, "order.xslt"), text)) return Fail(order);
            Console.WriteLine(File.ReadAllText(text).Trim());
            if (!order.Save(saved, "utf-8")) return Fail(order);
            Console.WriteLine("Saved " + saved);

            // SOAP: wrap a request, call the service, unwrap the answer or read the fault.
            foreach (string sku in new[] { "C3", "Z9" })
            {
                var request = new XmlObject();
                request.LoadXml("<GetPrice xmlns=\"" + Prices + "\"><sku>" + sku + "</sku></GetPrice>");
                request.WrapIntoSOAPEnvelope();
                XmlObject answer = request.CallSOAPService(args[0]);
                if (answer == null || !answer.UnwrapSOAPEnvelope()) return Fail(answer ?? request);
                answer.MoveToRoot();
                if (answer.IsFault)
                {
                    answer.MoveToChild("faultstring");
                    Console.WriteLine("GetPrice " + sku + ": fault: " + answer.Text);
                }
                else
                {
                    answer.MoveToChild("price");
                    Console.WriteLine("GetPrice " + sku + ": " + answer.Text);
                }
            }
            return 0;
        }

        static int Fail(XmlObject x)
        {
            Console.Error.WriteLine("Error: " + x.ErrorMessage);
            return 1;
        }

        /// <summary>The service: GetPrice answers the price of a known sku and a SOAP 1.1 fault otherwise.</summary>
        static void Serve(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("SOAP service on " + prefix);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                var doc = new XmlDocument { XmlResolver = null };
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("soap", Soap);
                ns.AddNamespace("p", Prices);
                string fault = null, price = null;
                try
                {
                    doc.Load(ctx.Request.InputStream);
                    XmlNode sku = doc.SelectSingleNode("/soap:Envelope/soap:Body/p:GetPrice/p:sku", ns);
                    if (ctx.Request.Headers["SOAPAction"] != "\"" + Prices + "/GetPrice\"" || sku == null)
                        fault = "Unknown operation";
                    else if (sku.InnerText == "A1") price = "4.20";
                    else if (sku.InnerText == "B7") price = "0.80";
                    else if (sku.InnerText == "C3") price = "0.15";
                    else fault = "Unknown sku " + sku.InnerText;
                }
                catch (XmlException e) { fault = e.Message; }
                string body = fault == null
                    ? "<GetPriceResponse xmlns=\"" + Prices + "\"><price>" + price + "</price></GetPriceResponse>"
                    : "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityEscape(fault) + "</faultstring></soap:Fault>";
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\""
                    + Soap + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                ctx.Response.StatusCode = fault == null ? 200 : 500;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static string SecurityEscape(string s) => System.Security.SecurityElement.Escape(s);
    }
}
