/*
 * Stands in for an office document (Writer text or Calc spreadsheet) as UNO, and through
 * Word.cs/Excel.cs Word and Excel, see it: an ODF package whose content.xml is held as XML and
 * changed in place. Input fields (text:text-input, their text:description is the Hint), tables,
 * rows and cells, images and a view cursor work on that XML. The view cursor starts at the end of
 * the last paragraph of the text (in the last cell when the text ends with a table) and stays where
 * gotoRange puts it, as a click in a table cell does.
 * storeAsURL writes an ODF package whatever the FilterName: the stand-in writes no .doc or .xls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.text;
using XText = unoidl.com.sun.star.text.XText;

namespace OfficeStandIn
{
    public partial class Document : XTextDocument, XStorable, XTextFieldsSupplier, XTextTablesSupplier, XMultiServiceFactory, XServiceInfo
    {
        internal static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        internal static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        internal static readonly XNamespace Tb = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        internal static readonly XNamespace Dr = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        internal static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
        internal static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
        static readonly XNamespace M = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

        internal readonly bool IsCalc;
        internal XDocument Content;
        internal string Title;
        /// <summary>Package entries other than content.xml, kept as loaded.</summary>
        readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
        /// <summary>Images taken into the package on store: entry name to the external file.</summary>
        internal readonly Dictionary<string, string> Pictures = new Dictionary<string, string>();
        readonly Controller controller;

        /// <summary>A blank Writer or Calc document.</summary>
        public Document(bool calc)
        {
            IsCalc = calc;
            Content = new XDocument(new XElement(O + "document-content",
                new XAttribute(XNamespace.Xmlns + "office", O), new XAttribute(XNamespace.Xmlns + "text", T),
                new XAttribute(XNamespace.Xmlns + "table", Tb), new XAttribute(XNamespace.Xmlns + "draw", Dr),
                new XAttribute(XNamespace.Xmlns + "svg", Svg), new XAttribute(XNamespace.Xmlns + "xlink", XLink),
                new XAttribute(O + "version", "1.2"),
                new XElement(O + "body", calc
                    ? new XElement(O + "spreadsheet", new XElement(Tb + "table", new XAttribute(Tb + "name", "Sheet1"),
                        new XElement(Tb + "table-column"), new XElement(Tb + "table-row", new XElement(Tb + "table-cell"))))
                    : new XElement(O + "text", new XElement(T + "p")))));
            Title = "Untitled 1";
            controller = new Controller(this);
        }

        /// <summary>An ODF file; a template (.ott/.ots) opens as a new untitled document.</summary>
        public Document(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
                foreach (ZipArchiveEntry entry in zip.Entries)
                    using (Stream s = entry.Open())
                    using (MemoryStream m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        parts[entry.FullName] = m.ToArray();
                    }
            if (!parts.ContainsKey("content.xml"))
                throw new unoidl.com.sun.star.uno.Exception("Not an ODF document: " + path);
            using (MemoryStream m = new MemoryStream(parts["content.xml"]))
                Content = XDocument.Load(m, LoadOptions.PreserveWhitespace);
            parts.Remove("content.xml");
            IsCalc = Content.Root.Element(O + "body").Element(O + "spreadsheet") != null;
            Title = new[] { ".ott", ".ots", ".dot", ".dotx", ".xlt", ".xltx" }.Contains(Path.GetExtension(path).ToLower()) ? "Untitled 1" : Path.GetFileName(path);
            controller = new Controller(this);
        }

        internal XElement Body { get { return Content.Root.Element(O + "body").Element(O + (IsCalc ? "spreadsheet" : "text")); } }

        internal IEnumerable<InputField> Fields() { return Content.Descendants(T + "text-input").Select(e => new InputField(this, e)).ToList(); }

        /// <summary>Writes the package; an existing file stays unless overwrite is set.</summary>
        public void Store(string path, bool overwrite)
        {
            if (File.Exists(path) && !overwrite)
                throw new unoidl.com.sun.star.uno.Exception("File exists: " + path);
            string mime = "application/vnd.oasis.opendocument." + (IsCalc ? "spreadsheet" : "text");
            XElement manifest = new XElement(M + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", M), new XAttribute(M + "version", "1.2"));
            using (FileStream f = new FileStream(path, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(f, ZipArchiveMode.Create))
            {
                Action<string, byte[], string, CompressionLevel> add = (name, data, type, level) =>
                {
                    using (Stream s = zip.CreateEntry(name, level).Open())
                        s.Write(data, 0, data.Length);
                    if (type != null)
                        manifest.Add(new XElement(M + "file-entry", new XAttribute(M + "full-path", name), new XAttribute(M + "media-type", type)));
                };
                add("mimetype", Encoding.ASCII.GetBytes(mime), null, CompressionLevel.NoCompression);
                manifest.Add(new XElement(M + "file-entry", new XAttribute(M + "full-path", "/"), new XAttribute(M + "media-type", mime)));
                using (MemoryStream m = new MemoryStream())
                {
                    using (XmlWriter w = XmlWriter.Create(m, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                        Content.Save(w);
                    add("content.xml", m.ToArray(), "text/xml", CompressionLevel.Optimal);
                }
                foreach (KeyValuePair<string, byte[]> part in parts)
                    if (part.Key != "mimetype" && part.Key != "META-INF/manifest.xml" && !part.Key.EndsWith("/"))
                        add(part.Key, part.Value, part.Key.EndsWith(".xml") ? "text/xml" : "", CompressionLevel.Optimal);
                foreach (KeyValuePair<string, string> picture in Pictures)
                    add(picture.Key, File.ReadAllBytes(picture.Value), "image/" + Path.GetExtension(picture.Key).TrimStart('.'), CompressionLevel.Optimal);
                add("META-INF/manifest.xml", Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "UTF-8", null), manifest).ToString()), null, CompressionLevel.Optimal);
            }
        }

        public void storeAsURL(string url, PropertyValue[] args)
        {
            PropertyValue overwrite = args.FirstOrDefault(a => a.Name == "Overwrite");
            Store(Office.PathOfUrl(url), overwrite == null || (bool)overwrite.Value.Value);
        }

        public XController getCurrentController() { return controller; }

        public XText getText() { return new BodyText(this); }

        public XEnumerationAccess getTextFields() { return new Enumeration(Fields().Cast<object>().ToList()); }

        public XNameAccess getTextFieldMasters()
        {
            // This stub gives each field master as its name string, unlike OpenOffice, which gives
            // field master objects with their own properties.
            return new NameAccess(Content.Descendants(T + "user-field-decl").ToDictionary(
                e => "com.sun.star.text.fieldmaster.User." + (string)e.Attribute(T + "name"), e => (object)(string)e.Attribute(T + "name")));
        }

        public XNameAccess getTextTables()
        {
            return new NameAccess(Body.Descendants(Tb + "table").ToDictionary(e => (string)e.Attribute(Tb + "name"), e => (object)new TextTable(this, e)));
        }

        public object createInstance(string service)
        {
            switch (service)
            {
                case "com.sun.star.text.textfield.Input": return new InputField(this, new XElement(T + "text-input", new XAttribute(T + "description", "")));
                case "com.sun.star.text.GraphicObject": return new GraphicObject(this);
                case "com.sun.star.drawing.BitmapTable": return new BitmapTable(this);
                default: return null;
            }
        }

        public bool supportsService(string service)
        {
            // Only Writer documents report a service here, and only this one name. OpenOffice
            // reports further services, such as com.sun.star.sheet.SpreadsheetDocument for a Calc
            // document.
            return !IsCalc && service == "com.sun.star.text.TextDocument";
        }

        /// <summary>The view cursor: at the end of the last paragraph of the text.</summary>
        internal TextRange ViewCursor()
        {
            XElement p = Body.Descendants().LastOrDefault(e => e.Name == T + "p" || e.Name == T + "h");
            if (p == null)
                Body.Add(p = new XElement(T + "p"));
            return new TextRange(this, p, null, false);
        }

        /// <summary>The table cell holding the element, or null.</summary>
        internal Cell CellOf(XElement e)
        {
            XElement cell = e.AncestorsAndSelf(Tb + "table-cell").FirstOrDefault();
            if (cell == null)
                return null;
            List<XElement> rows = TextTable.Rows(cell.Ancestors(Tb + "table").First());
            return new Cell(this, cell, TextTable.CellName(cell.ElementsBeforeSelf().Count(TextTable.IsCell), rows.IndexOf(cell.Parent)));
        }

        internal static void Insert(XTextRange range, XTextContent content)
        {
            ((TextRange)range.getStart()).Insert(((TextContentBase)content).Element);
        }
    }

    partial class Controller : XController, XTextViewCursorSupplier
    {
        readonly Document doc;
        readonly Frame frame;
        public Controller(Document doc) { this.doc = doc; frame = new Frame(doc); }
        public XFrame getFrame() { return frame; }
        TextRange viewCursor;
        public XTextViewCursor getViewCursor() { return viewCursor ?? (viewCursor = doc.ViewCursor()); }
    }

    /// <summary>The document's window; the in-process office shows none, so activating it does nothing.</summary>
    partial class Frame : PropertyObject, XFrame
    {
        readonly Document doc;
        public Frame(Document doc) { this.doc = doc; }
        protected override string[] Names { get { return new[] { "Title" }; } }
        /// <summary>
        /// The property name is ignored, and the title always ends in Writer, even for a Calc
        /// document, where OpenOffice names Calc.
        /// </summary>
        protected override object Get(string name) { return doc.Title + " - OpenOffice.org Writer"; }
        protected override void Set(string name, object value) { doc.Title = (string)value; }
        public void activate() { }
    }

    /// <summary>
    /// A place in the text: before Node in the paragraph Para (at its end when Node is null), or,
    /// with Covers, the node itself (a field or image: its anchor).
    /// </summary>
    public partial class TextRange : PropertyObject, XTextViewCursor
    {
        readonly Document doc;
        internal XElement Para;
        internal XNode Node;
        readonly bool covers;

        internal TextRange(Document doc, XElement para, XNode node, bool covers)
        {
            this.doc = doc; Para = para; Node = node; this.covers = covers;
        }

        protected override string[] Names { get { return new[] { "Cell" }; } }
        protected override object Get(string name) { return doc.CellOf(Para); }

        public XTextRange getStart() { return new TextRange(doc, Para, Node != null && Node.Parent != null ? Node : null, false); }

        public void setString(string text)
        {
            if (!covers)
                Insert(new System.Xml.Linq.XText(text));
            else if (Node.Parent != null)
            {
                XNode replacement = new System.Xml.Linq.XText(text);
                Node.ReplaceWith(replacement);
                Node = replacement;
            }
        }

        /// <summary>
        /// The expand flag is ignored in this stub, so the cursor only moves. In OpenOffice, expand
        /// set to true selects from the old position to the range.
        /// </summary>
        public void gotoRange(XTextRange range, bool expand)
        {
            TextRange start = (TextRange)range.getStart();
            Para = start.Para;
            Node = start.Node;
        }

        internal void Insert(XNode node)
        {
            if (Node != null && Node.Parent != null)
                Node.AddBeforeSelf(node);
            else
                Para.Add(node);
        }
    }

    partial class BodyText : XText
    {
        readonly Document doc;
        public BodyText(Document doc) { this.doc = doc; }

        XElement FirstParagraph()
        {
            XElement p = doc.Body.Descendants(Document.T + "p").FirstOrDefault();
            if (p == null)
                doc.Body.Add(p = new XElement(Document.T + "p"));
            return p;
        }

        public XTextRange getStart() { XElement p = FirstParagraph(); return new TextRange(doc, p, p.FirstNode, false); }
        public XTextCursor createTextCursor() { return (XTextCursor)getStart(); }
        /// <summary>
        /// The absorb flag is ignored in this stub, so content is only inserted at the range's
        /// start. In OpenOffice, absorb set to true replaces the range's text with the content.
        /// </summary>
        public void insertTextContent(XTextRange range, XTextContent content, bool absorb) { Document.Insert(range, content); }

        public void setString(string text)
        {
            doc.Body.Elements().Where(e => e.Name == Document.T + "p" || e.Name == Document.T + "h" || e.Name == Document.Tb + "table").Remove();
            doc.Body.Add(new XElement(Document.T + "p", text));
        }
    }

    public abstract partial class TextContentBase : PropertyObject, XTextContent
    {
        protected readonly Document Doc;
        internal readonly XElement Element;
        protected TextContentBase(Document doc, XElement element) { Doc = doc; Element = element; }
        public XTextRange getAnchor() { return new TextRange(Doc, Element.Parent, Element, true); }
    }

    /// <summary>An input field: its text:description is the Hint, its text the Content.</summary>
    public partial class InputField : TextContentBase, XTextField, XServiceInfo
    {
        internal InputField(Document doc, XElement element) : base(doc, element) { }
        protected override string[] Names { get { return new[] { "Hint", "Content" }; } }

        protected override object Get(string name)
        {
            return name == "Hint" ? (string)Element.Attribute(Document.T + "description") ?? "" : Element.Value;
        }

        protected override void Set(string name, object value)
        {
            if (name == "Hint")
                Element.SetAttributeValue(Document.T + "description", value);
            else
                Element.Value = (string)value;
        }

        public bool supportsService(string service)
        {
            return service == "com.sun.star.text.textfield.Input";
        }
    }

    /// <summary>An image in a draw:frame; its GraphicURL names an entry the BitmapTable took in.</summary>
    partial class GraphicObject : TextContentBase
    {
        TextContentAnchorType anchor = TextContentAnchorType.AT_PARAGRAPH;
        unoidl.com.sun.star.awt.Size size = new unoidl.com.sun.star.awt.Size();

        public GraphicObject(Document doc) : base(doc, new XElement(Document.Dr + "frame", new XAttribute(Document.T + "anchor-type", "paragraph"),
            new XElement(Document.Dr + "image", new XAttribute(Document.XLink + "type", "simple"), new XAttribute(Document.XLink + "show", "embed"),
                new XAttribute(Document.XLink + "actuate", "onLoad")))) { }

        protected override string[] Names { get { return new[] { "AnchorType", "GraphicURL", "Size" }; } }

        protected override object Get(string name)
        {
            return name == "AnchorType" ? anchor : name == "Size" ? (object)size : (string)Element.Element(Document.Dr + "image").Attribute(Document.XLink + "href");
        }

        protected override void Set(string name, object value)
        {
            if (name == "AnchorType")
            {
                anchor = (TextContentAnchorType)value;
                Element.SetAttributeValue(Document.T + "anchor-type", new[] { "paragraph", "as-char", "page", "frame", "char" }[(int)anchor]);
            }
            else if (name == "Size")
            {
                size = (unoidl.com.sun.star.awt.Size)value;
                Element.SetAttributeValue(Document.Svg + "width", (size.Width / 100.0).ToString(CultureInfo.InvariantCulture) + "mm");
                Element.SetAttributeValue(Document.Svg + "height", (size.Height / 100.0).ToString(CultureInfo.InvariantCulture) + "mm");
            }
            else
                Element.Element(Document.Dr + "image").SetAttributeValue(Document.XLink + "href", value);
        }
    }

    /// <summary>Takes external image URLs into the document; by name it gives the internal URL.</summary>
    partial class BitmapTable : XNameContainer
    {
        readonly Document doc;
        readonly Dictionary<string, string> names = new Dictionary<string, string>();
        public BitmapTable(Document doc) { this.doc = doc; }

        public void insertByName(string name, global::uno.Any element)
        {
            // A duplicate name gives a plain UNO Exception in this stub, where OpenOffice throws
            // ElementExistException.
            if (names.ContainsKey(name))
                throw new unoidl.com.sun.star.uno.Exception("Element exists: " + name);
            string file = Office.PathOfUrl((string)element.Value);
            string entry = "Pictures/" + (doc.Pictures.Count + 1) + Path.GetExtension(file);
            doc.Pictures[entry] = file;
            names[name] = entry;
        }

        public string[] getElementNames() { return names.Keys.ToArray(); }
        public bool hasByName(string name) { return names.ContainsKey(name); }

        public global::uno.Any getByName(string name)
        {
            // A missing name gives a plain UNO Exception here, where OpenOffice throws
            // NoSuchElementException.
            if (!names.ContainsKey(name))
                throw new unoidl.com.sun.star.uno.Exception("No such element: " + name);
            return new global::uno.Any(names[name]);
        }
    }

    public partial class TextTable : XTextTable, XCellRange
    {
        readonly Document doc;
        internal readonly XElement Element;
        internal TextTable(Document doc, XElement element) { this.doc = doc; Element = element; }

        internal static bool IsCell(XElement e) { return e.Name == Document.Tb + "table-cell" || e.Name == Document.Tb + "covered-table-cell"; }

        /// <summary>The table's own rows (header rows included), not those of tables inside it.</summary>
        internal static List<XElement> Rows(XElement table)
        {
            return table.Descendants(Document.Tb + "table-row").Where(r => r.Ancestors(Document.Tb + "table").First() == table).ToList();
        }

        /// <summary>Column letters (A-Z, then a-z) and the 1-based row: (1, 2) gives "B3".</summary>
        internal static string CellName(int column, int row)
        {
            return (column < 26 ? (char)('A' + column) : (char)('a' + column - 26)) + (row + 1).ToString();
        }

        public string[] getCellNames()
        {
            List<XElement> rows = Rows(Element);
            return rows.SelectMany((r, i) => r.Elements().Where(IsCell).Select((c, j) => CellName(j, i))).ToArray();
        }

        public XTableColumns getColumns() { return new TableColumns(this); }
        public XTableRows getRows() { return new TableRows(this); }

        public XCell getCellByPosition(int column, int row)
        {
            List<XElement> rows = Rows(Element);
            XElement cell = row < rows.Count ? rows[row].Elements().Where(IsCell).ElementAtOrDefault(column) : null;
            // Out-of-range positions give a plain UNO Exception in this stub, where OpenOffice
            // throws IndexOutOfBoundsException.
            if (cell == null)
                throw new unoidl.com.sun.star.uno.Exception("Index out of bounds: " + column + ", " + row);
            return new Cell(doc, cell, CellName(column, row));
        }
    }

    partial class TableColumns : XTableColumns
    {
        readonly TextTable table;
        public TableColumns(TextTable table) { this.table = table; }

        public int getCount()
        {
            int declared = table.Element.Descendants(Document.Tb + "table-column").Where(c => c.Ancestors(Document.Tb + "table").First() == table.Element)
                .Sum(c => (int?)c.Attribute(Document.Tb + "number-columns-repeated") ?? 1);
            return declared > 0 ? declared : TextTable.Rows(table.Element).Max(r => r.Elements().Count(TextTable.IsCell));
        }
    }

    partial class TableRows : XTableRows
    {
        readonly TextTable table;
        public TableRows(TextTable table) { this.table = table; }

        public int getCount() { return TextTable.Rows(table.Element).Count; }

        /// <summary>New empty rows, shaped like the row they go before (or the last row), at index.</summary>
        public void insertByIndex(int index, int count)
        {
            List<XElement> rows = TextTable.Rows(table.Element);
            if (index < 0 || index > rows.Count)
                throw new unoidl.com.sun.star.uno.Exception("Index out of bounds: " + index);
            XElement model = rows[Math.Min(index, rows.Count - 1)];
            for (int i = 0; i < count; i++)
            {
                XElement row = new XElement(model);
                foreach (XElement cell in row.Elements().Where(TextTable.IsCell))
                {
                    XElement p = cell.Element(Document.T + "p");
                    cell.ReplaceNodes(new XElement(Document.T + "p", p == null ? null : p.Attributes()));
                }
                if (index < rows.Count)
                    rows[index].AddBeforeSelf(row);
                else
                    rows[rows.Count - 1].AddAfterSelf(row);
            }
        }

        public void removeByIndex(int index, int count)
        {
            List<XElement> rows = TextTable.Rows(table.Element);
            if (index < 0 || index + count > rows.Count)
                throw new unoidl.com.sun.star.uno.Exception("Index out of bounds: " + index);
            rows.Skip(index).Take(count).Remove();
        }
    }

    /// <summary>A table cell: its text (XText, XTextRange) and its CellName.</summary>
    public partial class Cell : PropertyObject, XCell, XText
    {
        readonly Document doc;
        internal readonly XElement Element;
        readonly string name;
        internal Cell(Document doc, XElement element, string name) { this.doc = doc; Element = element; this.name = name; }

        protected override string[] Names { get { return new[] { "CellName" }; } }
        protected override object Get(string n) { return name; }

        XElement FirstParagraph()
        {
            XElement p = Element.Element(Document.T + "p");
            if (p == null)
                Element.Add(p = new XElement(Document.T + "p"));
            return p;
        }

        public XTextRange getStart() { XElement p = FirstParagraph(); return new TextRange(doc, p, p.FirstNode, false); }
        public XTextCursor createTextCursor() { return (XTextCursor)getStart(); }
        /// <summary>
        /// As in the body text, the absorb flag is ignored, so the range is never replaced.
        /// </summary>
        public void insertTextContent(XTextRange range, XTextContent content, bool absorb) { Document.Insert(range, content); }

        /// <summary>The cell's text becomes one paragraph holding the string.</summary>
        public void setString(string text)
        {
            Element.ReplaceNodes(new XElement(Document.T + "p", FirstParagraph().Attributes(), text));
        }
    }

    partial class Enumeration : XEnumerationAccess, XEnumeration
    {
        readonly List<object> items;
        int next;
        public Enumeration(List<object> items) { this.items = items; }
        public XEnumeration createEnumeration() { return new Enumeration(items); }
        public bool hasMoreElements() { return next < items.Count; }

        public global::uno.Any nextElement()
        {
            if (next >= items.Count)
                throw new unoidl.com.sun.star.uno.Exception("No more elements");
            return new global::uno.Any(items[next++]);
        }
    }

    partial class NameAccess : XNameAccess
    {
        readonly Dictionary<string, object> items;
        public NameAccess(Dictionary<string, object> items) { this.items = items; }
        public string[] getElementNames() { return items.Keys.ToArray(); }
        public bool hasByName(string name) { return items.ContainsKey(name); }

        public global::uno.Any getByName(string name)
        {
            // A missing name gives a plain UNO Exception here, where OpenOffice throws
            // NoSuchElementException.
            if (!items.ContainsKey(name))
                throw new unoidl.com.sun.star.uno.Exception("No such element: " + name);
            return new global::uno.Any(items[name]);
        }
    }
}
