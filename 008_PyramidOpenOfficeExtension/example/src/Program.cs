/*
 * The office's part for 008_PyramidOpenOfficeExtension, played on the office stand-in: opens a
 * document as a user has one open (optionally with the view cursor in a table cell), creates
 * EntryPoint and calls it through IEntryPoint as the office's macro would, then stores the
 * document so the result can be read.
 *
 *   PyramidOfficeHost insert IN.odt|- OUT.odt [CELL]   InsertField, e.g. CELL = B2 of the first table
 *   PyramidOfficeHost pick "<1>OUT.odt</1><2>1</2>"     PickFileAndInsert
 *   PyramidOfficeHost new PATH                          NewPyrActivity
 *
 * WinDir (where pyword.txt is read) defaults to this program's folder, which holds the sample
 * data file of 007_PyActivityDoc (copied there by the build).
 */
using System;
using System.IO;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.text;
using unoidl.com.sun.star.uno;
using PyramidOpenOfficeExtension;

namespace PyramidOfficeHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: insert IN.odt|- OUT.odt [CELL] | pick ARGS | new PATH");
                return 2;
            }
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WinDir")))
                Environment.SetEnvironmentVariable("WinDir", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));

            IEntryPoint entry = new EntryPoint();
            switch (args[0])
            {
                case "insert":
                    XComponentContext ctx = uno.util.Bootstrap.bootstrap();
                    XComponentLoader desktop = (XComponentLoader)ctx.getServiceManager()
                        .createInstanceWithContext("com.sun.star.frame.Desktop", ctx);
                    string url = args[1] == "-" ? "private:factory/swriter" : "file:///" + Path.GetFullPath(args[1]);
                    XComponent doc = desktop.loadComponentFromURL(url, "_blank", 0, new PropertyValue[0]);
                    if (args.Length > 3)
                        PutCursorInCell(doc, args[3]);
                    entry.InsertField();
                    ((XStorable)doc).storeAsURL("file:///" + Path.GetFullPath(args[2]), new PropertyValue[0]);
                    break;
                case "pick":
                    entry.PickFileAndInsert(args[1]);
                    break;
                case "new":
                    entry.NewPyrActivity(args[1]);
                    break;
                default:
                    return 2;
            }
            return 0;
        }

        /// <summary>Moves the view cursor into a cell of the first table, as a user's click would.</summary>
        static void PutCursorInCell(XComponent doc, string cell)
        {
            XNameAccess tables = ((XTextTablesSupplier)doc).getTextTables();
            XCellRange table = (XCellRange)tables.getByName(tables.getElementNames()[0]).Value;
            XText cellText = (XText)table.getCellByPosition(cell[0] - 'A', int.Parse(cell.Substring(1)) - 1);
            XController controller = ((XModel)doc).getCurrentController();
            ((XTextViewCursorSupplier)controller).getViewCursor().gotoRange(cellText.getStart(), false);
        }
    }
}
