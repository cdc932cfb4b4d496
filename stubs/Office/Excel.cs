/*
 * Stands in for Excel's automation object (ProgID Excel.Application), called late-bound through
 * InvokeMember. A workbook is an ODF spreadsheet (Document.cs), blank or made from a template file;
 * SaveAs writes an ODF package whatever the file name: the stand-in writes no .xls.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace OfficeStandIn
{
    [ProgId("Excel.Application")]
    public partial class ExcelApplication
    {
        public ExcelWorkbooks Workbooks { get; } = new ExcelWorkbooks();
        public bool Visible { get; set; }
        /// <summary>The in-process office has nothing to close.</summary>
        public void Quit() { }
    }

    public partial class ExcelWorkbooks
    {
        /// <summary>A new workbook from the template file, or a blank one (no template, or Missing).</summary>
        public ExcelWorkbook Add(object template = null)
        {
            string file = template as string;
            return new ExcelWorkbook(string.IsNullOrEmpty(file) ? new Document(true) : new Document(file));
        }
    }

    public partial class ExcelWorkbook
    {
        readonly Document doc;
        internal ExcelWorkbook(Document doc) { this.doc = doc; }
        public void SaveAs(object fileName) { doc.Store((string)fileName, true); }
    }
}
