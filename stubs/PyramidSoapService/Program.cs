// Stand-in for the outside SOAP 1.1 service that the 003_Pyramid example (003_Pyramid/example) calls through
// Pyramid.XmlObject's CallSOAPService: one operation, GetPrice (namespace urn:example:prices).
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace PyramidSoapService
{
    /// <summary>
    ///   PyramidSoapService.exe PREFIX   the SOAP service the example calls: one operation, GetPrice, on PREFIX
    /// </summary>
    static class Program
    {
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Prices = "urn:example:prices";

        static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: PyramidSoapService.exe PREFIX"); return 2; }
            Serve(args[0]);
            return 0;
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
                    : "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(fault) + "</faultstring></soap:Fault>";
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\""
                    + Soap + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                ctx.Response.StatusCode = fault == null ? 200 : 500;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }
    }
}
