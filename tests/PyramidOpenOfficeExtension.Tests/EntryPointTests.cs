/*
 * Runs the extension's three entry points end to end against a live office. Each test opens a
 * document through the UNO bootstrap and starts an entry point. The user's part is played by
 * polling the open WinForms forms on a timer. The tests then store the document and read its
 * content.xml to check the input fields. The constructor points WinDir at the test output folder,
 * where the entry points look for their data file, and creates a fresh temp folder that Dispose
 * removes. When must be called before the entry point, so its timers are already running when the
 * entry point shows its dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using PyramidOpenOfficeExtension;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.text;
using unoidl.com.sun.star.uno;
using Xunit;
using XText = unoidl.com.sun.star.text.XText;

// WinDir, the office's current document and the open forms are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyramidOpenOfficeExtension.Tests
{
    public class EntryPointTests : IDisposable
    {
        /// <summary>
        /// ODF namespaces for text and table elements, used to query the stored content.xml.
        /// </summary>
        static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        static readonly XNamespace Tb = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        /// <summary>
        /// The test output folder holds the sample documents and serves as WinDir, so the entry
        /// points find their data file there.
        /// </summary>
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder. Some tests
        /// assert it stays empty or holds exactly their files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pyr008-" + Guid.NewGuid().ToString("N"));

        public EntryPointTests()
        {
            Directory.CreateDirectory(dir);
            // BaseDirectory ends in a separator, and the entry point adds its own before the file
            // name, as the expected message in the missing-file test shows. Trimming avoids a
            // doubled separator.
            Environment.SetEnvironmentVariable("WinDir", Here.TrimEnd('/'));
        }

        public void Dispose()
        {
            // When sets timer and closer together, so checking one covers both. Tests that never
            // call When leave both null.
            if (timer != null)
            {
                timer.Dispose();
                closer.Dispose();
            }
            // Recursive, so documents stored by the test go with the folder.
            Directory.Delete(dir, true);
        }

        // ---- the host's part: a document open in the office, stored afterwards ----

        static XComponent Open(string path)
        {
            // The desktop's loader opens the file in a new frame ("_blank"), which becomes the
            // current document the entry point acts on.
            XComponentContext ctx = uno.util.Bootstrap.bootstrap();
            var desktop = (XComponentLoader)ctx.getServiceManager().createInstanceWithContext("com.sun.star.frame.Desktop", ctx);
            return desktop.loadComponentFromURL("file:///" + path, "_blank", 0, new PropertyValue[0]);
        }

        /// <summary>
        /// Moves the view cursor to the start of the zero-based cell (col, row) in the document's
        /// first text table. For example, (1, 1) is the second cell of the second row, which Inputs
        /// reports as cell2.2.
        /// </summary>
        static void CursorToCell(XComponent doc, int col, int row)
        {
            XNameAccess tables = ((XTextTablesSupplier)doc).getTextTables();
            var table = (XCellRange)tables.getByName(tables.getElementNames()[0]).Value;
            var cell = (XText)table.getCellByPosition(col, row);
            ((XTextViewCursorSupplier)((XModel)doc).getCurrentController()).getViewCursor().gotoRange(cell.getStart(), false);
        }

        /// <summary>
        /// Returns the root of content.xml inside the stored zip package.
        /// </summary>
        static XElement Body(string odf)
        {
            using (ZipArchive zip = ZipFile.OpenRead(odf))
            using (Stream s = zip.GetEntry("content.xml").Open())
                return XDocument.Load(s).Root;
        }

        /// <summary>Each input field as "Hint=Content@where", where is "Table.row.col" or "p".</summary>
        static List<string> Inputs(string odf)
        {
            // The place is either "p" or "cell" plus one-based row and cell numbers, counted from
            // the preceding sibling rows and cells. For example, the second cell of the first row
            // gives "cell1.2".
            return Body(odf).Descendants(T + "text-input").Select(e =>
            {
                XElement cell = e.Ancestors(Tb + "table-cell").FirstOrDefault();
                string where = cell == null ? "p" : "cell" + (cell.Parent.ElementsBeforeSelf(Tb + "table-row").Count() + 1)
                    + "." + (cell.ElementsBeforeSelf(Tb + "table-cell").Count() + 1);
                // The description attribute holds the field's hint, such as D2, and the element
                // text holds its content.
                return (string)e.Attribute(T + "description") + "=" + e.Value + "@" + where;
            }).ToList();
        }

        // ---- the user's part: acts on the dialogs when they show ----

        Timer timer, closer;

        /// <summary>Runs act on each shown form until it returns true; forms still open after 15 s are closed.</summary>
        void When(Func<Form, bool> act)
        {
            // Polls every 100 ms. The handler stops the timer while it works and restarts it
            // afterwards, so a slow act cannot overlap the next tick.
            timer = new Timer { Interval = 100 };
            bool done = false;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // A snapshot, because act may close forms and change OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    try
                    {
                        // done takes act's result. Once it is true, no form is handed to act
                        // again, though the timer keeps ticking.
                        if (f.Visible && !done && (done = act(f)))
                            break;
                    }
                    catch (System.Exception ex)
                    {
                        // A failing act, such as Ctl finding no control or a thrown assert, is
                        // logged. It ends further acts and makes the closer fire within 100 ms, so
                        // the remaining forms close and the entry point can return and the test's
                        // asserts report the failure.
                        Console.Error.WriteLine(ex);
                        done = true;
                        closer.Interval = 100;
                    }
                timer.Start();
            };
            // A timer of its own: a timer does not tick while its handler waits in a box that act opened.
            closer = new Timer { Interval = 15000 };
            closer.Tick += (s, e) =>
            {
                // After its first firing, the closer keeps closing every visible form every 100
                // ms.
                closer.Interval = 100;
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    f.Close();
            };
            timer.Start();
            closer.Start();
        }

        /// <summary>
        /// Pre-order, depth-first walk over every descendant control of c, excluding c itself.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
        }

        static T1 Ctl<T1>(Form f, string name) where T1 : Control
        {
            // First throws InvalidOperationException when no control has that name. Inside When,
            // this lands in its catch.
            return (T1)All(f).First(c => c.Name == name);
        }

        /// <summary>Text of a message box (Mono's MessageBoxForm) or of an ExceptionBox.</summary>
        static string BoxText(Form f)
        {
            // Reads the private field of a message box form. If the form has no such field, it
            // falls back to the ExceptionBox's label.
            FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return fi != null ? (string)fi.GetValue(f) : Ctl<Label>(f, "descriptionLabel").Text;
        }
        // ---- job 1: InsertField ----

        [Fact]
        public void InsertField_ListsRegistersFieldsAndValue_InsertsAtCursorUntilAvbryt()
        {
            XComponent doc = Open(Path.Combine(Here, "aktivitet.odt"));
            var seen = new List<string>();
            When(f =>
            {
                // Other forms are skipped and act returns false, so When keeps looking for the
                // dialog.
                if (!(f.Text == "Infoga fält")) return false;
                var tables = Ctl<ListBox>(f, "ListBoxTables");
                var fields = Ctl<ListBox>(f, "ListBoxFields");
                seen.Add(string.Join(",", tables.Items.Cast<string>()) + "|" + string.Join(",", fields.Items.Cast<string>()));
                // Selecting the second field shows its value in LabelFieldValue, here the Rubrik
                // value.
                fields.SelectedIndex = 1;
                seen.Add(Ctl<Label>(f, "LabelFieldValue").Text);
                Ctl<Button>(f, "ButtonInsert").PerformClick();
                // Switching to the second table reloads the field list with that table's fields.
                tables.SelectedIndex = 1;
                seen.Add(string.Join(",", fields.Items.Cast<string>()));
                fields.SelectedIndex = 0;
                Ctl<Button>(f, "ButtonInsert").PerformClick();
                // Records whether the dialog is still shown after inserting. The expected "True"
                // means inserting does not close it; only ButtonCancel does.
                seen.Add(f.Visible.ToString());
                Ctl<Button>(f, "ButtonCancel").PerformClick();
                return true;
            });

            new EntryPoint().InsertField();

            Assert.Equal(new[] { "Aktivitet,Kund|Aktivitetsnummer,Rubrik,Datum", "Kundbesök hos ABC", "Kundnamn,Kontaktperson", "True" }, seen);
            string odt = Path.Combine(dir, "ut.odt");
            ((XStorable)doc).storeAsURL("file://" + odt, new PropertyValue[0]);
            // The two inserts became two input fields outside any table, in insertion order.
            Assert.Equal(new[] { "D2=Kundbesök hos ABC@p", "D10=ABC Bygg AB@p" }, Inputs(odt));
            // Both fields land in the last paragraph, the second straight after the first.
            Assert.Equal("Projekt: Kundbesök hos ABCABC Bygg AB", Body(odt).Descendants(T + "p").Last().Value);
        }

        [Fact]
        public void InsertField_CursorInTableCell_GoesIntoThatCell()
        {
            XComponent doc = Open(Path.Combine(Here, "aktivitet.odt"));
            // Zero-based (1, 1), so the field is expected at cell2.2.
            CursorToCell(doc, 1, 1);
            When(f =>
            {
                if (!(f.Text == "Infoga fält")) return false;
                Ctl<ListBox>(f, "ListBoxTables").SelectedIndex = 1;
                Ctl<ListBox>(f, "ListBoxFields").SelectedIndex = 1;
                Ctl<Button>(f, "ButtonInsert").PerformClick();
                f.Close();
                return true;
            });

            new EntryPoint().InsertField();

            string odt = Path.Combine(dir, "ut.odt");
            ((XStorable)doc).storeAsURL("file://" + odt, new PropertyValue[0]);
            // Second table, second field: its hint D11 with its value, inside the cell holding the
            // cursor.
            Assert.Equal(new[] { "D11=Åsa Svensson@cell2.2" }, Inputs(odt));
        }

        [Fact]
        public void InsertField_WithoutDataFile_SaysSoAndOpensNoDialog()
        {
            // Points WinDir at the empty temp folder, so the data file is missing.
            Environment.SetEnvironmentVariable("WinDir", dir);
            Open(Path.Combine(Here, "aktivitet.odt"));
            var seen = new List<string>();
            // act returns true only for a form other than the dialog, namely the message. A dialog
            // would be recorded as "dialog" and fail the assert.
            When(f => { seen.Add(f.Text == "Infoga fält" ? "dialog" : BoxText(f)); f.Close(); return f.Text != "Infoga fält"; });

            new EntryPoint().InsertField();

            Assert.Equal(new[] { "Kan inte infoga fält. Nödvändig fil '" + dir + "\\pyword.txt' saknas." }, seen);
        }

        // ---- job 2: PickFileAndInsert ----

        [Fact]
        public void PickFileAndInsert_Template_FillsItsDFieldsAndStoresToThePath()
        {
            // Target path, passed inside tag <1> of the argument.
            string odt = Path.Combine(dir, "aktivitet-4711.odt");
            string title = null;
            When(f =>
            {
                // The file dialog is recognised by a control with the text "Open".
                if (!All(f).Any(c => c.Text == "Open")) return false;
                title = f.Text;
                // Types the template path into the editable combo box, then clicks Open, as a user
                // picking the file would.
                All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Path.Combine(Here, "aktivitet.ott");
                All(f).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                return true;
            });

            // Tag <1> holds the target path and tag <2> holds 1, which selects the template route.
            new EntryPoint().PickFileAndInsert("<1>" + odt + "</1><2>1</2>");

            Assert.Equal("Öppna mall (612 - Aktiviteter)", title);
            XElement body = Body(odt);
            // Every paragraph and heading in document order. The D fields with data are filled in
            // as plain text.
            Assert.Equal(new[] { "Aktivitet 4711", "Rubrik: Kundbesök hos ABC", "Datum: 2026-12-18", "Kund", "ABC Bygg AB", "Kontakt", "Åsa Svensson", "Anteckning: fylls i för hand" },
                body.Descendants().Where(e => e.Name == T + "p" || e.Name == T + "h").Select(e => e.Value));
            // Only D99, the one field without data, stays an input field.
            Assert.Equal(new[] { "D99=fylls i för hand@p" }, Inputs(odt));
        }

        [Fact]
        public void PickFileAndInsert_Blank_KindAndFilterFromTheExtension()
        {
            var entry = new EntryPoint();
            // <2> is 0, so no dialog opens and no When is needed. The second call puts the tags in
            // the other order.
            entry.PickFileAndInsert("<1>" + Path.Combine(dir, "tom.docx") + "</1><2>0</2>");
            entry.PickFileAndInsert("<2>0</2><1>" + Path.Combine(dir, "tom.ods") + "</1>");

            // The .docx request stores a file named tom.doc whose content is read below as an ODF
            // text package with a single paragraph. The .ods request stores a spreadsheet package.
            Assert.Equal(new[] { "tom.doc", "tom.ods" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.NotNull(Body(Path.Combine(dir, "tom.doc")).Descendants(T + "p").SingleOrDefault());
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(dir, "tom.ods")))
            using (var r = new StreamReader(zip.GetEntry("mimetype").Open()))
                Assert.Equal("application/vnd.oasis.opendocument.spreadsheet", r.ReadToEnd());
        }

        [Fact]
        public void PickFileAndInsert_MalformedArgumentOrFailingSave_IsShownAndNothingStored()
        {
            var texts = new List<string>();
            // act returns false, so every box shown is recorded and closed, one per tick.
            When(f => { texts.Add(BoxText(f)); f.Close(); return false; });

            // No numbered tags at all, giving error 099.
            new EntryPoint().PickFileAndInsert(Path.Combine(dir, "a.odt"));
            // The folder "no" does not exist, so storing fails, giving error 005.
            new EntryPoint().PickFileAndInsert("<1>" + Path.Combine(dir, "no", "x.odt") + "</1><2>0</2>");

            Assert.StartsWith("Fel i argument-passning i PickFileAndInsert. (099).", texts[0]);
            Assert.StartsWith("Fel i CreateDocFromFilePicker (005).", texts[1]);
            // Neither call left a file behind.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void FixArg_TextBetweenTheNumberedTags()
        {
            // FixArg is private, so it is reached by reflection.
            MethodInfo fixArg = typeof(EntryPoint).GetMethod("FixArg", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, byte, string> call = (a, n) => (string)fixArg.Invoke(new EntryPoint(), new object[] { a, n });

            Assert.Equal(@"C:\a.odt", call(@"<1>C:\a.odt</1><2>1</2>", 1));
            // When the closing tag comes before the opening tag, the result is empty rather than
            // an error.
            Assert.Equal("", call("</1><1>", 1));
            // With no <2> tag, the method throws ArgumentOutOfRangeException, which reflection
            // wraps in TargetInvocationException.
            var ex = Assert.Throws<TargetInvocationException>(() => call("<1>a.odt</1>", 2));
            Assert.IsType<ArgumentOutOfRangeException>(ex.InnerException);
        }

        // ---- job 3: NewPyrActivity ----

        [Fact]
        public void NewPyrActivity_SaysNotYetImplemented()
        {
            string text = null;
            // Records the box's caption and text together.
            When(f => { text = f.Text + ": " + BoxText(f); f.Close(); return true; });

            new EntryPoint().NewPyrActivity(Path.Combine(dir, "ny.odt"));

            Assert.Equal("Pyramid: Funktionen är ännu ej implementerad!", text);
            // The target file is not created.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
