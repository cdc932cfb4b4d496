/*
 * Stands in for the rest of Word's automation model that 002_PyXML2Word (Form1) calls late-bound:
 * Documents.Open, the document's Tables (Count, Item), a table's Columns.Count, Rows (Count,
 * Item, Add before a row, Row.Delete) and Cell(row, column).Range (Text, Formfields,
 * InlineShapes), and InlineShapes.AddPicture on a field's range. All on the ODF model of
 * Document.cs, like the rest of Word.cs.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.text;

namespace OfficeStandIn
{
    public partial class WordDocuments
    {
        /// <summary>The file itself (a template too, to edit it); it becomes the active document.</summary>
        public WordDocument Open(object fileName)
        {
            return app.ActiveDocument = new WordDocument(new Document((string)fileName), Path.GetFileName((string)fileName));
        }
    }

    public partial class WordDocument
    {
        public WordTables Tables { get { return new WordTables(Doc); } }
    }

    public partial class WordTables
    {
        readonly Document doc;
        internal WordTables(Document doc) { this.doc = doc; }

        XElement[] All() { return doc.Body.Descendants(Document.Tb + "table").ToArray(); }

        public int Count { get { return All().Length; } }

        /// <summary>By 1-based index.</summary>
        public WordTable Item(int index)
        {
            if (index < 1 || index > All().Length)
                throw new COMException("The requested member of the collection does not exist.");
            return new WordTable(new TextTable(doc, All()[index - 1]));
        }
    }

    public partial class WordTable
    {
        internal readonly TextTable Table;
        internal WordTable(TextTable table) { Table = table; }

        public WordColumns Columns { get { return new WordColumns(Table); } }
        public WordRows Rows { get { return new WordRows(Table); } }

        /// <summary>Row and column are 1-based.</summary>
        public WordCell Cell(int row, int column)
        {
            try { return new WordCell((Cell)Table.getCellByPosition(column - 1, row - 1)); }
            catch (unoidl.com.sun.star.uno.Exception) { throw new COMException("The requested member of the collection does not exist."); }
        }
    }

    public partial class WordColumns
    {
        readonly TextTable table;
        internal WordColumns(TextTable table) { this.table = table; }
        public int Count { get { return table.getColumns().getCount(); } }
    }

    public partial class WordRows
    {
        readonly TextTable table;
        internal WordRows(TextTable table) { this.table = table; }

        public int Count { get { return table.getRows().getCount(); } }

        /// <summary>By 1-based index.</summary>
        public WordRow Item(int index)
        {
            if (index < 1 || index > Count)
                throw new COMException("The requested member of the collection does not exist.");
            return new WordRow(TextTable.Rows(table.Element)[index - 1]);
        }

        /// <summary>A new empty row before the given row (at the end without one).</summary>
        public WordRow Add(object beforeRow)
        {
            int index = beforeRow == null ? Count : TextTable.Rows(table.Element).IndexOf(((WordRow)beforeRow).Element);
            table.getRows().insertByIndex(index, 1);
            return new WordRow(TextTable.Rows(table.Element)[index]);
        }
    }

    public partial class WordRow
    {
        internal readonly XElement Element;
        internal WordRow(XElement element) { Element = element; }
        public void Delete() { Element.Remove(); }
    }

    public partial class WordCell
    {
        readonly Cell cell;
        internal WordCell(Cell cell) { this.cell = cell; }
        public WordCellRange Range { get { return new WordCellRange(cell); } }
    }

    /// <summary>The whole content of a cell: setting Text replaces it.</summary>
    public partial class WordCellRange
    {
        readonly Cell cell;
        internal WordCellRange(Cell cell) { this.cell = cell; }

        public string Text { set { cell.setString(value); } }
        public WordCellFormFields Formfields { get { return new WordCellFormFields(cell); } }
        public WordInlineShapes InlineShapes { get { return new WordInlineShapes((TextRange)cell.getStart()); } }
    }

    /// <summary>The form fields in one cell, by 1-based index.</summary>
    public partial class WordCellFormFields
    {
        readonly InputField[] fields;
        internal WordCellFormFields(Cell cell) { fields = cell.Doc.Fields().Where(f => f.Element.Ancestors().Contains(cell.Element)).ToArray(); }

        public int Count { get { return fields.Length; } }

        public WordFormField Item(int index)
        {
            if (index < 1 || index > fields.Length)
                throw new COMException("The requested member of the collection does not exist.");
            return new WordFormField(fields[index - 1]);
        }
    }

    public partial class TextRange { internal Document Doc { get { return doc; } } }
    public partial class Cell { internal Document Doc { get { return doc; } } }

    public partial class WordRange
    {
        public WordInlineShapes InlineShapes { get { return new WordInlineShapes(Range); } }
    }

    public partial class WordInlineShapes
    {
        readonly TextRange range;
        internal WordInlineShapes(TextRange range) { this.range = range; }

        /// <summary>The picture, taken into the document, as a character at the range.</summary>
        public void AddPicture(string fileName)
        {
            Document doc = range.Doc;
            XTextContent picture = (XTextContent)doc.createInstance("com.sun.star.text.GraphicObject");
            XNameContainer bitmaps = (XNameContainer)doc.createInstance("com.sun.star.drawing.BitmapTable");
            string name = Path.GetFileName(fileName) + "__" + doc.Pictures.Count;
            bitmaps.insertByName(name, new global::uno.Any(Office.UrlOfPath(fileName)));
            ((PropertyObject)picture).setPropertyValue("AnchorType", new global::uno.Any(typeof(TextContentAnchorType), TextContentAnchorType.AS_CHARACTER));
            ((PropertyObject)picture).setPropertyValue("GraphicURL", bitmaps.getByName(name));
            range.Insert(((TextContentBase)picture).Element);
        }
    }
}
