using System;
using System.IO;

namespace Pyramid.Example
{
    /// <summary>
    /// Uses Pyramid.XmlObject as a caller would.
    ///   PyramidExample.exe URL          edits, validates, transforms and saves order.xml, then calls the
    ///                                   SOAP service at URL once for a price and once for a fault
    /// </summary>
    static class Program
    {
        const string Prices = "urn:example:prices";

        static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: PyramidExample.exe URL"); return 2; }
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
    }
}
