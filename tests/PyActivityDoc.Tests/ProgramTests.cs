/*
 * Runs PyActivityDoc's Main in-process, the way its user would, and checks the office documents it
 * writes. Each test gets its own temp folder holding pyword.txt, and WinDir points at that folder.
 * Templates and outputs are zipped OpenDocument files, read back through their mimetype and
 * content.xml entries. Run answers the program's message boxes and file dialogs from a WinForms
 * timer and collects their texts. Text turns a document into one line, so that filled and unfilled
 * fields can be compared as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// WinDir, OFFICE_PICK_FILE and the open forms are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyActivityDoc.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Namespaces of the text and table elements in content.xml, used both to write templates
        /// and to query results.
        /// </summary>
        static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        static readonly XNamespace Tb = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        /// <summary>
        /// A header line, then register lines (Aktivitet, Kund), each followed by its records in
        /// the form #number;description;value.
        /// </summary>
        const string Data = "PYWORD 612\nAktivitet\n#1;Nummer;4711\n#2;Rubrik;Kundbesök\nKund\n#10;Kundnamn;ABC Bygg AB\n";
        /// <summary>
        /// A fresh folder per test instance; xUnit creates one instance for each test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pyact-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            OfficeStandIn.Office.Install();
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "pyword.txt"), Data);
            // Environment variables are process-wide, which is why the assembly turns test
            // parallelization off.
            Environment.SetEnvironmentVariable("WinDir", dir);
            // Cleared so a template picked in an earlier test does not carry over.
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", null);
            Directory.Delete(dir, true);
        }

        string Out(string name) { return Path.Combine(dir, name); }

        /// <summary>A Writer template: fields D1, d2, X1 (not a data field) and D7 (no record) in the text, D10 in a table.</summary>
        string Template()
        {
            Func<string, string> field = hint => "<text:text-input text:description='" + hint + "'>(" + hint + ")</text:text-input>";
            // Three fields and a table cell: with Data, D1 and d2 get filled, X1 and D7 stay, D10
            // inside the table gets filled.
            return Package("t.ott", "text-template", "<office:text><text:p>" + field("D1") + " " + field("d2") + " " + field("X1") + " " + field("D7")
                + "</text:p><table:table table:name='K'><table:table-row><table:table-cell><text:p>Kund</text:p></table:table-cell>"
                + "<table:table-cell><text:p>" + field("D10") + "</text:p></table:table-cell></table:table-row></table:table></office:text>");
        }

        string Package(string name, string kind, string body)
        {
            string path = Out(name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // ODF wants the mimetype entry first and uncompressed, so it is written before
                // content.xml with NoCompression.
                using (var w = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()))
                    w.Write("application/vnd.oasis.opendocument." + kind);
                using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                    w.Write("<office:document-content xmlns:office='urn:oasis:names:tc:opendocument:xmlns:office:1.0' xmlns:text='" + T
                        + "' xmlns:table='" + Tb + "'><office:body>" + body + "</office:body></office:document-content>");
            }
            return path;
        }

        static string Mime(string odf)
        {
            using (ZipArchive zip = ZipFile.OpenRead(odf))
            using (var r = new StreamReader(zip.GetEntry("mimetype").Open()))
                return r.ReadToEnd();
        }

        static XElement Content(string odf)
        {
            using (ZipArchive zip = ZipFile.OpenRead(odf))
            using (Stream s = zip.GetEntry("content.xml").Open())
                return XDocument.Load(s, LoadOptions.PreserveWhitespace).Root;
        }

        /// <summary>The text of the template's paragraph and table cell, fields shown as [hint:content].</summary>
        static string Text(string odf)
        {
            // Every paragraph is joined with " | "; a field element shows as [description:value]
            // and plain text as it is.
            return string.Join(" | ", Content(odf).Descendants(T + "p").Select(p => string.Concat(p.Nodes().Select(n =>
                n is XElement e ? "[" + (string)e.Attribute(T + "description") + ":" + e.Value + "]" : ((XText)n).Value))));
        }

        /// <summary>
        /// Runs the program with the arguments as its user would; the boxes it shows are read and
        /// closed, and a file dialog is answered with answer. Gives the boxes' texts.
        /// </summary>
        static List<string> Run(string answer, params string[] args)
        {
            var seen = new List<string>();
            // A WinForms Timer ticks on the UI thread only while a message loop runs, which the
            // program's modal boxes and dialogs provide.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Copied to a list first, because closing a form changes OpenForms.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        List<Control> all = All(f).ToList();
                        // A visible form with an editable combo box is taken for a file dialog,
                        // but only when the test gave an answer.
                        ComboBox name = all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                        if (answer != null && name != null)
                        {
                            seen.Add("dialog: " + f.Text);
                            Button open = all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open");
                            // The folder first: Open with a whole path fails while the dialog's remembered folder is gone.
                            name.Text = Path.GetDirectoryName(answer);
                            open.PerformClick();
                            name.Text = answer;
                            open.PerformClick();
                            // The dialog is not closed here; the Open clicks end it.
                            continue;
                        }
                        // Message boxes keep their text in a private msgbox_text field; other
                        // forms fall back to a control named descriptionLabel.
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        seen.Add(text != null ? (string)text.GetValue(f) : all.First(c => c.Name == "descriptionLabel").Text);
                        f.Close();
                    }
                };
                timer.Start();
                // Main is non-public and static, so it is found and called through reflection;
                // this call returns once the program ends.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            return seen;
        }

        static IEnumerable<Control> All(Control c)
        {
            // Depth-first, so nested controls inside panels are found too.
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
        }

        /// <summary>
        /// With Data: D1 gets 4711 from #1, d2 gets Kundbesök from #2, D10 in the table gets ABC
        /// Bygg AB from #10, and X1 and D7 stay as they were.
        /// </summary>
        const string Filled = "4711 Kundbesök [X1:(X1)] [D7:(D7)] | Kund | ABC Bygg AB";

        [Fact]
        public void HelpWithoutArgumentsShowsTheParametersAndEnds()
        {
            // With no arguments only the help box is shown and no document is written.
            List<string> boxes = Run(null);
            Assert.Contains("1. Namn och sökväg på dokument", Assert.Single(boxes));
            Assert.Empty(Directory.GetFiles(dir, "*.doc"));
        }

        [Fact]
        public void WordBlankDocumentIsSavedUnfilled()
        {
            Assert.Empty(Run(null, Out("a.doc")));
            Assert.Equal("application/vnd.oasis.opendocument.text", Mime(Out("a.doc")));
            Assert.Equal("", Text(Out("a.doc")));
        }

        [Fact]
        public void WordTemplateFromFileNewGetsTheDataFields()
        {
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", Template());
            // Only the document path, "1" and the template choice are passed, so the program takes
            // the non-O path used by the .doc tests.
            Assert.Empty(Run(null, Out("a.doc"), "1", "612 - Aktiviteter"));
            // d2 matches #2 too; X1 is no data field and D7 has no record, so both stay as they were.
            Assert.Equal(Filled, Text(Out("a.doc")));
        }

        [Fact]
        public void ExcelWorkbookIsMadeBlankOrFromThePickedTemplate()
        {
            Assert.Empty(Run(null, Out("a.xls")));
            Assert.Equal("application/vnd.oasis.opendocument.spreadsheet", Mime(Out("a.xls")));

            string template = Package("t.ots", "spreadsheet-template", "<office:spreadsheet><table:table table:name='Mall'/></office:spreadsheet>");
            // With a template file the program shows an open dialog titled after the chosen entry;
            // Run answers it with the file.
            Assert.Equal(new[] { "dialog: Öppna mall 612 - Aktiviteter" }, Run(template, Out("b.xls"), "1", "612 - Aktiviteter"));
            Assert.Equal("Mall", (string)Content(Out("b.xls")).Descendants(Tb + "table").Single().Attribute(Tb + "name"));
        }

        [Fact]
        public void OpenOfficeTemplateFromThePickerGetsTheDataFields()
        {
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", Template());
            // Cleared so the assertion below proves the program set it itself.
            Environment.SetEnvironmentVariable("UNO_PATH", null);
            Assert.Empty(Run(null, Out("a.odt"), "1", "612 - Aktiviteter", "O"));
            Assert.Equal("application/vnd.oasis.opendocument.text", Mime(Out("a.odt")));
            Assert.Equal(Filled, Text(Out("a.odt")));
            // The office bootstrap finds the office by UNO_PATH in the running process: the install folder from
            // the registry (the test projects that run beside this one write their own there).
            Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), Environment.GetEnvironmentVariable("UNO_PATH"));
        }

        [Theory]
        [InlineData("a.odt", "a.odt", "text")]
        [InlineData("a.ods", "a.ods", "spreadsheet")]
        [InlineData("a.xlsx", "a.xls", "spreadsheet")]
        public void OpenOfficeBlankDocumentKindAndNameFollowTheExtension(string name, string stored, string kind)
        {
            // "0" gives a blank document; an .xlsx name is stored as .xls.
            Assert.Empty(Run(null, Out(name), "0", "612 - Aktiviteter", "O"));
            Assert.Equal("application/vnd.oasis.opendocument." + kind, Mime(Out(stored)));
        }

        [Theory]
        [InlineData(".doc", "MS Word 97")]
        [InlineData(".xlsx", "MS Excel 97")]
        [InlineData(".ODS", "calc8")]
        [InlineData(".odt", "writer8")]
        [InlineData(".rtf", "")]
        public void OpenOfficeFilterFollowsTheExtension(string extension, string filter)
        {
            MethodInfo choose = typeof(OpenOffice).GetMethod("GetFileFilter", BindingFlags.NonPublic | BindingFlags.Instance);
            // GetFileFilter is private; ".ODS" shows the extension is matched without regard to
            // case, and ".rtf" gives an empty filter.
            Assert.Equal(filter, choose.Invoke(new OpenOffice(), new object[] { extension }));
        }

        [Fact]
        public void PywordTxtRecordsBelongToTheirRegister()
        {
            // Records before any register line are dropped, the blank line and the line without
            // "#" give no record, and a fourth field after the value is ignored.
            File.WriteAllText(Path.Combine(dir, "pyword.txt"),
                "#9;file;header\n#8;before;any register\nAktivitet\n\n#1;Nummer;4711;more\nåtgärd;not a register\nKund\n#10;Kundnamn;ABC\n");
            var txt = new PyWordTxt();
            Assert.True(txt.ReadPyWordTxt());
            Assert.Equal(new[] { "Aktivitet #1 Nummer 4711", "Kund #10 Kundnamn ABC" },
                txt.GetAllFields().Select(v => v.header + " " + v.datanr + " " + v.descr + " " + v.value));
        }

        [Fact]
        public void ShortRecordShowsTheErrorAndKeepsTheRecordsBeforeIt()
        {
            // "#2;Rubrik" has no value: reading stops there with an error box, #1 is kept and #10
            // after it is never reached, so D10 stays unfilled.
            File.WriteAllText(Path.Combine(dir, "pyword.txt"), "PYWORD\nAktivitet\n#1;Nummer;4711\n#2;Rubrik\n#10;Kundnamn;ABC Bygg AB\n");
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", Template());
            Assert.Contains("Fel vid läsning av", Assert.Single(Run(null, Out("a.doc"), "1", "612 - Aktiviteter")));
            Assert.Equal("4711 [d2:(d2)] [X1:(X1)] [D7:(D7)] | Kund | [D10:(D10)]", Text(Out("a.doc")));
        }

        [Fact]
        public void MissingPywordTxtIsToldAndTheDocumentIsStoredUnfilled()
        {
            File.Delete(Path.Combine(dir, "pyword.txt"));
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", Template());
            Assert.Contains("saknas", Assert.Single(Run(null, Out("a.odt"), "1", "612 - Aktiviteter", "O")));
            Assert.Equal("[D1:(D1)] [d2:(d2)] [X1:(X1)] [D7:(D7)] | Kund | [D10:(D10)]", Text(Out("a.odt")));
        }

        [Fact]
        public void FailingOfficeCallShowsTheExceptionBox()
        {
            // The picked template does not exist, so creating the document fails and no output is
            // written.
            Environment.SetEnvironmentVariable("OFFICE_PICK_FILE", Out("gone.ott"));
            Assert.Contains("Fel i CreateDoc (004)", Assert.Single(Run(null, Out("a.odt"), "1", "612 - Aktiviteter", "O")));
            Assert.False(File.Exists(Out("a.odt")));
            // A failing save: on Mono its stack trace has wrapper frames without a method.
            Assert.Contains("Fel i CreateDoc (005)", Assert.Single(Run(null, Out("no/a.odt"), "0", "", "O")));
        }
    }
}
