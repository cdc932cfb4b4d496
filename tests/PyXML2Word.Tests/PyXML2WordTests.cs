/*
 * Runs the PyXML2Word program from xUnit tests, either end to end or through single members of
 * Form1. Each end-to-end test queues its run on one shared STA thread, and a background watcher
 * answers the windows the run opens by calling back onto that thread with BeginInvoke. Each test
 * instance works in its own temp folder that holds a copy of the sample template. Results are read
 * back by opening the produced ODF zip and parsing its content.xml with LINQ to XML. The static
 * constructor has to find the repository root and register the office install before any test
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using PyXML2Word;
using Xunit;

namespace PyXML2Word.Tests
{
    /// <summary>
    /// The program's jobs run as Program.Main runs them (Application.Run(new Form1(args))) on the
    /// office stand-in (stubs/Office), with the sample data, template and images of
    /// 002_PyXML2Word/sample; the windows they show (Form2, ExceptionBox, the help box) are handled
    /// from a timer on the same message loop, as a user would.
    /// </summary>
    public class PyXML2WordTests
    {
        /// <summary>
        /// The ODF text namespace, used to find paragraphs (text:p) and fill-in fields
        /// (text:text-input) in content.xml.
        /// </summary>
        static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        static readonly XNamespace Tb = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        static readonly XNamespace Dr = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        /// <summary>
        /// The sample folder path ends in a separator, so a file name is appended by plain
        /// concatenation, as in Sample + "data.xml".
        /// </summary>
        static readonly string Sample;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and no two
        /// tests read each other's output.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "pyxml2word-" + Guid.NewGuid().ToString("N"));

        static PyXML2WordTests()
        {
            // Walks up from the test binaries' folder until a folder holds Enterprise.slnx, so the
            // tests must run from somewhere inside the repository tree.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Enterprise.slnx"))) root = Path.GetDirectoryName(root);
            Sample = Path.Combine(root, "002_PyXML2Word", "sample") + Path.DirectorySeparatorChar;
            // The registry keys an office install writes, which OpenOfficeWriter reads.
            OfficeStandIn.Office.Install();
        }

        public PyXML2WordTests()
        {
            Directory.CreateDirectory(work);
            // Fill tests read the template from this copy, and the error tests pass it by path, so
            // runs work only on files in the work folder.
            File.Copy(Sample + "mall.ott", W("mall.ott"));
        }

        string W(string name) { return Path.Combine(work, name); }

        /// <summary>
        /// Runs the action (which runs a message loop) and, from a watching thread, has act called on
        /// that loop once for each window of the given kinds that opens; a window left open after
        /// 30 s is closed and fails the test.
        /// </summary>
        static void WithWindows(Action run, Func<Form, bool> kind, Action<Form> act)
        {
            // The watcher polls every 200 ms and would see a still-open window again on the next
            // poll; the set makes act run once for each window.
            HashSet<Form> seen = new HashSet<Form>();
            Exception failed = null;
            bool done = false;
            Thread watcher = new Thread(() =>
            {
                // The loop counter measures the run time. After 150 polls of 200 ms, about 30 s,
                // late is set and every visible form is closed with a failure.
                for (int i = 0; !done; i++)
                {
                    Thread.Sleep(200);
                    if (done) break;
                    bool late = i > 150;
                    Form[] open;
                    try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                    catch (InvalidOperationException) { continue; }
                    // && binds tighter than ||, so once late is set the kind filter and the seen
                    // set are skipped and every form is closed, Form1 included. A form needs a
                    // created handle before BeginInvoke can reach it.
                    foreach (Form f in open)
                        if (f.IsHandleCreated && f.Visible && (late || kind(f) && seen.Add(f)))
                            f.BeginInvoke(new MethodInvoker(() =>
                            {
                                // This check runs on the UI thread, so a callback queued just
                                // before done was set does nothing to the next test's windows.
                                if (done) return; // a window of the next run
                                try
                                {
                                    if (late) throw new TimeoutException("a window stayed open: " + f.Text);
                                    act(f);
                                }
                                catch (Exception ex) { failed = failed ?? ex; f.Close(); }
                            }));
                }
            }) { IsBackground = true };
            watcher.Start();
            // All runs on one thread, as the program's one UI thread.
            Exception thrown = null;
            using (ManualResetEvent ended = new ManualResetEvent(false))
            {
                // The run is posted to the shared UI thread while the test thread blocks on the
                // event; the event is set even when run throws.
                Jobs.Add(() =>
                {
                    try { run(); }
                    catch (Exception ex) { thrown = ex; }
                    ended.Set();
                });
                Assert.True(ended.WaitOne(60000), "the run did not end");
            }
            // done is set only after the run has ended, so the watcher keeps polling through the
            // whole run, then stops on its next wake.
            done = true;
            // An exception from the run itself is reported ahead of any failure raised while
            // handling windows.
            if (thrown != null)
                throw new Exception("Run failed", thrown);
            if (failed != null)
                throw new Exception("While the windows were open", failed);
        }

        /// <summary>
        /// One STA thread serves every test in the class and is created on first use, because
        /// Windows Forms expects its message loop on an STA thread.
        /// </summary>
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Jobs = StartUiThread();

        static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var jobs = new System.Collections.Concurrent.BlockingCollection<Action>();
            // Jobs run one at a time in the order they were added, so two tests' message loops
            // never run at once.
            Thread ui = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return jobs;
        }

        static void RunForm1(string[] args, Action<Form> act)
        {
            // Only Form2 and ExceptionBox are handed to act; Form1 ends on its own or is closed by
            // the 30 s timeout.
            WithWindows(() => Application.Run(new Form1(args)), f => f is Form2 || f is ExceptionBox, act);
        }

        /// <summary>
        /// Depth-first search in Controls order that returns the first control of type T passing
        /// match, or null when none does.
        /// </summary>
        static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T t && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>In Form2: picks the tab and the data number, and clicks "Infoga".</summary>
        static void Insert(Form form2, string tab, string nr)
        {
            TabControl tabs = Find<TabControl>(form2, c => true);
            // The string indexer of TabPages looks a page up by its Name key (such as "tabFoot"),
            // not by the caption shown on the tab.
            tabs.SelectedTab = tabs.TabPages[tab];
            // Single throws unless exactly one row in the list has this data number as its text,
            // which fails the test inside the window handler.
            Find<ListView>(tabs.SelectedTab, c => true).Items.Cast<ListViewItem>().Single(i => i.Text == nr).Selected = true;
            Find<Button>(form2, b => b.Text == "Infoga").PerformClick();
        }

        static XDocument Content(string odf)
        {
            // An ODF document is a zip archive, and its body is the content.xml entry.
            using (ZipArchive zip = ZipFile.OpenRead(odf))
            using (Stream s = zip.GetEntry("content.xml").Open())
                return XDocument.Load(s);
        }

        /// <summary>
        /// Joins every descendant text node, so text split over spans and fields reads as one
        /// string and an image adds nothing.
        /// </summary>
        static string Text(XElement e) { return string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value)); }

        /// <summary>A Writer template whose text ends with its 3-row table (caption, article, text row).</summary>
        void TemplateEndingInTable(string name)
        {
            // Each field is a text:text-input whose description holds the field name, such as
            // PYOF_HUVUD_1_1, and whose body is a single space.
            string f(string field) => "<text:text-input text:description=\"" + field + "\"> </text:text-input>";
            string cell(string inner) => "<table:table-cell><text:p>" + inner + "</text:p></table:table-cell>";
            // The table is the last thing in the body, so the end of the document lies in the
            // table's last cell. The edit tests rely on this.
            string content = "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\">" +
                "<office:body><office:text><text:p>Kund: " + f("PYOF_HUVUD_1_1") + "</text:p><table:table table:name=\"T\">" +
                "<table:table-column table:number-columns-repeated=\"2\"/>" +
                "<table:table-row>" + cell("Artikel") + cell("Pris") + "</table:table-row>" +
                "<table:table-row>" + cell(f("PYOF_ARTRAD_10_1")) + cell(f("PYOF_ARTRAD_12_1")) + "</table:table-row>" +
                "<table:table-row>" + cell(f("PYOF_TEXT_20_1")) + cell("") + "</table:table-row>" +
                "</table:table></office:text></office:body></office:document-content>";
            // The package holds only a mimetype entry and content.xml, with no manifest or styles.
            using (ZipArchive zip = ZipFile.Open(W(name), ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("mimetype").Open()))
                    w.Write("application/vnd.oasis.opendocument.text-template");
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                    w.Write(content);
            }
        }

        // Job 1: the argument help, for no arguments and for -h anywhere (any case).
        [Theory]
        [InlineData(new object[] { new string[0] })]
        [InlineData(new object[] { new[] { "data.xml", "-H" } })]
        public void Help_ShowsTheArgumentsAndEnds(string[] args)
        {
            // Program.Main is not public, so it is called through reflection, and the help path
            // runs exactly as it does at startup.
            MethodInfo main = typeof(Form1).Assembly.GetType("PyXML2Word.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            List<string> shown = new List<string>();
            // Windows titled "Pyramid" are taken as the help box. Its message is collected from
            // every non-null private string field of the box.
            WithWindows(() => main.Invoke(null, new object[] { args }), f => f.Text == "Pyramid", box =>
            {
                // The box's message, wherever the toolkit keeps it.
                shown.AddRange(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(fi => fi.FieldType == typeof(string)).Select(fi => (string)fi.GetValue(box)).Where(s => s != null));
                box.Close();
            });
            // Single fails unless exactly one collected string starts the help text.
            string help = shown.Single(s => s.StartsWith("Programmet hanterar"));
            Assert.Contains("5. Om OpenOffice används", help);
            // The help ends with the arguments given, joined by newlines; with no arguments it
            // ends right after "innehåller:\n".
            Assert.EndsWith("innehåller:\n" + string.Join("\n", args), help);
        }

        static void AssertFilled(string document)
        {
            XDocument content = Content(document);
            XElement text = content.Descendants(XName.Get("text", "urn:oasis:names:tc:opendocument:xmlns:office:1.0")).Single();
            List<string> paragraphs = text.Elements(T + "p").Select(Text).ToList();
            // The first paragraph is empty of text because it holds only the logo image, which the
            // next assert checks.
            Assert.Equal(new[] { "", "Offert till Exempel AB", "Datum: 2026-12-18", "Summa: 17,25", "Betalningsvillkor: 30 dagar netto" }, paragraphs);
            Assert.Single(text.Elements(T + "p").First().Descendants(Dr + "image"));
            List<XElement> rows = content.Descendants(Tb + "table-row").ToList();
            // Five rows: the caption row, then an article row and a text row for each of the two
            // articles. Image cells add no text.
            Assert.Equal(new[] { "Artikel|Benämning|Pris|Bild", "A-100|Skruv M6|12,50|", "Förzinkad, 100 st per förpackning|||", "B-200|Mutter M6|4,75|", "mutter.png|||" },
                rows.Select(r => string.Join("|", r.Elements(Tb + "table-cell").Select(Text))));
            // Rows 1 and 3 are the article rows; each has one image in its last cell, the Bild
            // column.
            Assert.Single(rows[1].Elements(Tb + "table-cell").Last().Descendants(Dr + "image"));
            Assert.Single(rows[3].Elements(Tb + "table-cell").Last().Descendants(Dr + "image"));
            // No fill-in field is left, so every field was replaced by its value.
            Assert.Empty(content.Descendants(T + "text-input"));
            // Three pictures: the logo plus one image for each article.
            using (ZipArchive zip = ZipFile.OpenRead(document))
                Assert.Equal(3, zip.Entries.Count(e => e.FullName.StartsWith("Pictures/")));
        }

        // Job 2: fill the template with Writer.
        [Fact]
        public void FillWithWriter_StoresTheDocumentWithFieldsTableAndImages()
        {
            // UNO_PATH is cleared first, so the assert after the run shows that the program itself
            // set it from the registry.
            Environment.SetEnvironmentVariable("UNO_PATH", null);
            // The arguments are data file, template, output, an empty fourth argument, mode "O"
            // and the image folder. Any Form2 or ExceptionBox is simply closed.
            RunForm1(new[] { Sample + "data.xml", W("mall.ott"), W("out.odt"), "", "O", Sample + "images/" }, f => f.Close());
            AssertFilled(W("out.odt"));
            // The office bootstrap finds the office by UNO_PATH in the running process: the install folder from
            // the registry (the test projects that run beside this one write their own there).
            Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), Environment.GetEnvironmentVariable("UNO_PATH"));
        }

        // Job 3: fill the template with Word.
        [Fact]
        public void FillWithWord_StoresTheDocumentWithFieldsTableAndImages()
        {
            // An empty mode argument selects the other office path with the same data, and must
            // give the same document.
            RunForm1(new[] { Sample + "data.xml", W("mall.ott"), W("out.doc"), "", "", Sample + "images/" }, f => f.Close());
            AssertFilled(W("out.doc"));
        }

        /// <summary>
        /// Inserts two foot fields and one article field (numbered past the _1 ones the template
        /// has) and checks where they went: the view cursor stands in the table's last cell.
        /// </summary>
        void EditTemplate(string mode)
        {
            // The template carries four fields (one head, two article, one text), which is why
            // Skip(4) is used below.
            TemplateEndingInTable("edit.ott");
            List<string> tabs = new List<string>();
            // "EDIT" as the fourth argument with an empty output path opens Form2 to edit the
            // template in place.
            RunForm1(new[] { Sample + "data.xml", W("edit.ott"), "", "EDIT", mode }, form2 =>
            {
                Assert.IsType<Form2>(form2);
                TabControl tc = Find<TabControl>(form2, c => true);
                foreach (TabPage page in tc.TabPages)
                    tabs.Add(page.Text + ":" + string.Join(",", Find<ListView>(page, c => true).Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text)));
                // Inserting 50 twice gives PYOF_FOT_50_1 and _2, and 10 becomes _2 because the
                // template already has PYOF_ARTRAD_10_1.
                Insert(form2, "tabFoot", "50");
                Insert(form2, "tabFoot", "50");
                Insert(form2, "tabArticle", "10");
                form2.Close();
            });
            Assert.Equal(new[] { "Huvud:1=Kund,2=Offertdatum,3=Logotyp", "Artikelrad:10=Artikelnummer,11=Benämning,12=Pris,13=Bild",
                                 "Textrad:20=Radtext", "Fot:50=Summa,51=Villkor" }, tabs);
            XDocument content = Content(W("edit.ott"));
            // Fields in document order; skipping the template's own four leaves the three inserted
            // ones.
            List<string> added = content.Descendants(T + "text-input").Select(e => (string)e.Attribute(T + "description")).Skip(4).ToList();
            Assert.Equal(new[] { "PYOF_FOT_50_1", "PYOF_FOT_50_2", "PYOF_ARTRAD_10_2" }, added);
            // All three inserted fields must sit in the table's last cell, where the cursor stood.
            XElement lastCell = content.Descendants(Tb + "table-cell").Last();
            Assert.Equal(added, lastCell.Descendants(T + "text-input").Select(e => (string)e.Attribute(T + "description")));
        }

        // Job 4: edit the template with Writer.
        [Fact]
        public void EditWithWriter_InsertsNumberedFieldsInTheCell()
        {
            EditTemplate("O");
        }

        // Job 5: edit the template with Word.
        [Fact]
        public void EditWithWord_InsertsNumberedFieldsInTheCell()
        {
            EditTemplate("");
        }

        // Job 6: a missing data file or a template that is no document: ExceptionBox with the mode and files, then the end.
        [Theory]
        [InlineData("nosuch.xml", "mall.ott", "O", "Kan inte läsa xml-filen.", "Open Office: Ja")]
        [InlineData("data.xml", "broken.ott", "", "Kan inte öppna mallen.", "Open Office: Nej")]
        public void Errors_ShowExceptionBoxAndEnd(string data, string template, string mode, string message, string modeLine)
        {
            // Plain text, not a zip, so opening it as a template fails. It is written for both
            // cases but used only by the second.
            File.WriteAllText(W("broken.ott"), "no zip");
            // nosuch.xml points into the work folder, where no such file exists.
            string dataFile = data == "data.xml" ? Sample + data : W(data);
            List<string> boxes = new List<string>();
            RunForm1(new[] { dataFile, W(template), W("out.odt"), "", mode }, box =>
            {
                // The first Label in the box holds the message.
                boxes.Add(Find<Label>(box, c => true).Text);
                box.Close();
            });
            string shown = Assert.Single(boxes);
            Assert.StartsWith(message, shown);
            // After the message, lines joined by \n give the mode, the edit flag, and the
            // template, data and output paths.
            Assert.Contains(modeLine + "\nEditera mall: Nej\nMallnamn: " + W(template) + "\nXML-fil: " + dataFile + "\nDokument: " + W("out.odt"), shown);
            // The error ends the run before any output document is written.
            Assert.False(File.Exists(W("out.odt")));
        }

        Form1 Read(string xml)
        {
            File.WriteAllText(W("d.xml"), xml);
            // Form1 is built with just a data file and a template name, and ReadXMLFile is called
            // directly, with no message loop.
            Form1 form = new Form1(new[] { W("d.xml"), "mall.ott" });
            form.ReadXMLFile();
            return form;
        }

        [Fact]
        public void ReadXMLFile_NumbersRowsInOrderAndDescribesEachDataNumberOnce()
        {
            Form1 form = Read("<pyxml2word><head><dnr nr='1' name='Kund'>K</dnr></head><rows>" +
                              "<textRow><dnr nr='20' name='Text'>t1</dnr></textRow>" +
                              "<artRow><dnr nr='10' name='Art'>a1</dnr></artRow>" +
                              "<artRow><dnr nr='10' name='Annan'>a2</dnr><dnr nr='11' name='Pris'></dnr></artRow>" +
                              "</rows><foot><dnr nr='50' name='Summa'>S</dnr></foot></pyxml2word>");
            // Rows are numbered 1, 2, 3 in file order across both row kinds: the text row gets 1
            // and the article rows get 2 and 3.
            Assert.Equal(3, form.artRowCount);
            Assert.Equal(new object[] { 2, 3 }, form.myRows.artRows.Keys.Cast<object>().OrderBy(k => k));
            Assert.Equal(new object[] { 1 }, form.myRows.textRows.Keys.Cast<object>());
            Assert.Equal("a2", ((Form1.dnrType)((Form1.artRowType)form.myRows.artRows[3]).dnrs[10]).value);
            // An empty dnr element gives an empty string value.
            Assert.Equal("", ((Form1.dnrType)((Form1.artRowType)form.myRows.artRows[3]).dnrs[11]).value);
            // A data number keeps the name from its first appearance ("Art", not "Annan"), and
            // numbers 10 and 11 give two entries.
            Assert.Equal("Art", ((Form1.dnrType)form.myRows.artRowDescr[10]).name);
            Assert.Equal(2, form.myRows.artRowDescr.Count);
            Assert.Equal("Text", ((Form1.dnrType)form.myRows.textRowDescr[20]).name);
            Assert.Equal("K", ((Form1.dnrType)form.hds[1]).value);
            Assert.Equal("Summa", ((Form1.dnrType)form.fds[50]).name);
        }

        [Theory]
        [InlineData("<pyxml2word><head><dnr name='x'>1</dnr></head></pyxml2word>", typeof(FormatException))]
        [InlineData("<pyxml2word><head>", typeof(XmlException))]
        public void ReadXMLFile_RefusesWhatIsNoDataFile(string xml, Type error)
        {
            // A dnr without an nr attribute raises FormatException; an unclosed document raises
            // XmlException.
            Assert.Throws(error, () => Read(xml));
        }

        [Theory]
        [InlineData("PYOF_HUVUD_17_1", true)]
        [InlineData("PYOF_RAD_17_1", false)]
        [InlineData("PYOF_HUVUD_x_1", false)]
        [InlineData("PYOF_HUVUD_17", false)]
        public void DocumentFieldIsValidPyramidField_KnowsTheFieldsForm2Makes(string name, bool valid)
        {
            string[] fieldArgs = null;
            // As these cases show, a field name needs a known section, a numeric data number and
            // an instance number after the last underscore.
            Assert.Equal(valid, Form1.DocumentFieldIsValidPyramidField(ref fieldArgs, name));
            if (valid)
                Assert.Equal(name.Split('_')[2], fieldArgs[2]);
        }

        [Theory]
        [InlineData("Bild.JPG", true)]
        [InlineData("12,50", false)]
        [InlineData("1.5", false)]
        public void IsImage_GoesByTheExtension(string value, bool image)
        {
            // The check ignores case (".JPG"), and decimal values with a comma or a dot are not
            // taken as images.
            Assert.Equal(image, Form1.isImage(value));
        }

        // AddFieldsToWrkTables with no rows of data leaves the caption row alone.
        [Fact]
        public void AddFieldsToWrkTables_WithoutRowsKeepsOnlyTheCaptionRow()
        {
            // Data with only a head, and no rows or foot.
            File.WriteAllText(W("d.xml"), "<pyxml2word><head><dnr nr='1' name='Kund'>Exempel AB</dnr></head></pyxml2word>");
            RunForm1(new[] { W("d.xml"), W("mall.ott"), W("out.odt"), "", "O" }, f => f.Close());
            XDocument content = Content(W("out.odt"));
            // With no rows of data the table keeps only its caption row, while the head field is
            // still filled.
            Assert.Equal("Artikel", Text(content.Descendants(Tb + "table-row").Single().Elements().First()));
            Assert.Contains("Offert till Exempel AB", content.Descendants(T + "p").Select(Text));
        }
    }
}
