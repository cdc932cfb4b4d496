/*
 * Main form of the program. It has no window of its own: the first Show starts the work. It reads
 * the XML data file into head, foot and row tables keyed by data number, opens the template in
 * Writer (through OpenOfficeWriter) or in Word (late-bound, on the object made from the ProgID
 * Word.Application), and then either fills the template's fields and first table and saves the
 * document, or, in EDIT mode, shows Form2 so the user can insert fields, and saves the template
 * when Form2 closes. Form4 is shown while it works; any failure is shown in ExceptionBox. The form
 * closes itself when done, which ends Application.Run.
 *
 * The data file (root pyxml2word; head and foot hold the head and foot data numbers; rows holds
 * the rows in order, each an artRow or a textRow, numbered 1..n as they come):
 *   <pyxml2word>
 *     <head><dnr nr="1" name="Kund">Exempel AB</dnr></head>
 *     <rows><artRow><dnr nr="10" name="Artikel">A-100</dnr></artRow>
 *           <textRow><dnr nr="20" name="Text">Leverans i juni</dnr></textRow></rows>
 *     <foot><dnr nr="50" name="Summa">1 000</dnr></foot>
 *   </pyxml2word>
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace PyXML2Word
{
    public class Form1 : Form
    {
        /// <summary>
        /// The arguments: 1 data file, 2 template, 3 document, 4 "EDIT", 5 "O", 6 images folder
        /// (ending with a path separator, since image names are appended to it).
        /// </summary>
        public class pathClass
        {
            public string gsXMLFileName = "";
            public string gsWordTemplateName = "";
            public string gsWordDocFileName = "";
            public bool gbEditTemplate = false;
            public bool gbOpenOffice = false;
            public string gsBmpPath = "";

            public pathClass(string[] args)
            {
                gsXMLFileName = args.Length > 0 ? args[0] : "";
                gsWordTemplateName = args.Length > 1 ? args[1] : "";
                gsWordDocFileName = args.Length > 2 ? args[2] : "";
                gbEditTemplate = args.Length > 3 && args[3].ToUpper() == "EDIT";
                gbOpenOffice = args.Length > 4 && args[4].ToUpper() == "O";
                gsBmpPath = args.Length > 5 ? args[5] : "";
            }
        }

        public class dnrType
        {
            public string name;
            public string value;
        }

        /// <summary>
        /// dnrs: data number (int) to dnrType.
        /// </summary>
        public class artRowType
        {
            public Hashtable dnrs = new Hashtable();
        }

        public class textRowType
        {
            public Hashtable dnrs = new Hashtable();
        }

        /// <summary>
        /// artRows and textRows: row number (1..n) to the row; each row number is in one of them.
        /// artRowDescr and textRowDescr: every data number the rows use, to its first dnrType.
        /// </summary>
        public class artRowsType
        {
            public Hashtable artRows = new Hashtable();
            public Hashtable textRows = new Hashtable();
            public Hashtable artRowDescr = new Hashtable();
            public Hashtable textRowDescr = new Hashtable();
        }

        public pathClass PC1;
        public Hashtable hds = new Hashtable();
        public Hashtable fds = new Hashtable();
        public artRowsType myRows = new artRowsType();
        /// <summary>
        /// Number of rows of data, article and text rows together.
        /// </summary>
        public int artRowCount = 0;

        private Form4 busy;
        private OpenOfficeWriter writer;
        private object wordApplication;
        private object wordDocument;

        public Form1(string[] args)
        {
            PC1 = new pathClass(args);
            this.Text = " Pyramid";
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// The form is never shown: the first Show creates the handle and queues the work.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (value && busy == null)
            {
                busy = new Form4();
                if (!IsHandleCreated)
                    CreateHandle();
                BeginInvoke(new MethodInvoker(DoWork));
            }
            base.SetVisibleCore(false);
        }

        private void DoWork()
        {
            string step = "Kan inte läsa xml-filen. (001)";
            bool editing = false;
            try
            {
                busy.Show();
                Application.DoEvents();
                ReadXMLFile();
                if (PC1.gbOpenOffice)
                {
                    step = "Kan inte starta OpenOffice. (002)";
                    writer = new OpenOfficeWriter(PC1);
                    if (!writer.InitiateComponentLoader())
                        throw new ApplicationException("OpenOffice hittades inte.");
                    Program.WordOrWriterProcess = OfficeProcess("soffice.bin");
                    step = "Kan inte öppna mallen. (003)";
                    writer.LoadDocument(PC1.gsWordTemplateName, PC1.gbEditTemplate);
                    if (!PC1.gbEditTemplate)
                    {
                        step = "Kan inte fylla i dokumentet. (004)";
                        writer.AddFieldsToWrkTables(hds, fds, artRowCount, myRows);
                        step = "Kan inte spara dokumentet. (005)";
                        writer.SaveDocument(PC1.gsWordDocFileName);
                    }
                }
                else
                {
                    step = "Kan inte starta Word. (006)";
                    wordApplication = Activator.CreateInstance(TypeFromProgID("Word.Application"));
                    Program.WordOrWriterProcess = OfficeProcess("WINWORD");
                    step = "Kan inte öppna mallen. (003)";
                    object documents = Get(wordApplication, "Documents");
                    wordDocument = Call(documents, PC1.gbEditTemplate ? "Open" : "Add", PC1.gsWordTemplateName);
                    Set(wordApplication, "Visible", true);
                    if (!PC1.gbEditTemplate)
                    {
                        step = "Kan inte fylla i dokumentet. (004)";
                        FillWordDocument();
                        step = "Kan inte spara dokumentet. (005)";
                        Call(wordDocument, "SaveAs", PC1.gsWordDocFileName);
                    }
                }
                if (PC1.gbEditTemplate)
                {
                    busy.Hide();
                    Form2 form2 = new Form2(hds, fds, myRows, PC1.gbOpenOffice ? (object)writer : wordApplication);
                    form2.SendMessage += new Form2.SendMessageDelegate(Form2_SendMessage);
                    form2.FormClosed += new FormClosedEventHandler(Form2_FormClosed);
                    form2.Show();
                    editing = true;
                }
            }
            catch (Exception ex)
            {
                busy.Hide();
                ExceptionBox.Show(ex, step, PC1);
            }
            if (!editing)
                Finish();
        }

        /// <summary>
        /// Editing ends when the user closes Form2: the template is saved with the new fields.
        /// </summary>
        private void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                if (PC1.gbOpenOffice)
                    writer.SaveDocument(PC1.gsWordTemplateName);
                else
                    Call(wordDocument, "SaveAs", PC1.gsWordTemplateName);
            }
            catch (Exception ex)
            {
                ExceptionBox.Show(ex, "Kan inte spara mallen. (007)", PC1);
            }
            Finish();
        }

        private void Form2_SendMessage(object sender, Form2.MsgArgs a)
        {
            ExceptionBox.Show(a.Ex, a.Msg, PC1);
            if (a.KillProcess && Program.WordOrWriterProcess != null)
                Program.WordOrWriterProcess.Kill();
        }

        private void Finish()
        {
            busy.Close();
            Close();
        }

        /// <summary>
        /// Reads the data file into hds, fds and myRows and sets artRowCount.
        /// </summary>
        public void ReadXMLFile()
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(PC1.gsXMLFileName);
            ReadDnrs(xml.DocumentElement.SelectSingleNode("head"), hds, null);
            ReadDnrs(xml.DocumentElement.SelectSingleNode("foot"), fds, null);
            XmlNode rows = xml.DocumentElement.SelectSingleNode("rows");
            if (rows == null)
                return;
            foreach (XmlNode row in rows.SelectNodes("artRow|textRow"))
            {
                artRowCount++;
                if (row.Name == "artRow")
                {
                    artRowType artRow = new artRowType();
                    ReadDnrs(row, artRow.dnrs, myRows.artRowDescr);
                    myRows.artRows.Add(artRowCount, artRow);
                }
                else
                {
                    textRowType textRow = new textRowType();
                    ReadDnrs(row, textRow.dnrs, myRows.textRowDescr);
                    myRows.textRows.Add(artRowCount, textRow);
                }
            }
        }

        private static void ReadDnrs(XmlNode parent, Hashtable dnrs, Hashtable descr)
        {
            if (parent == null)
                return;
            foreach (XmlElement e in parent.SelectNodes("dnr"))
            {
                dnrType dnr = new dnrType();
                dnr.name = e.GetAttribute("name");
                dnr.value = e.InnerText;
                int nr = Int32.Parse(e.GetAttribute("nr"));
                dnrs[nr] = dnr;
                if (descr != null && !descr.ContainsKey(nr))
                    descr[nr] = dnr;
            }
        }

        /// <summary>
        /// A field made by Form2 is named PYOF_type_datanumber_suffix, e.g. PYOF_HUVUD_17_1, where
        /// type is HUVUD, ARTRAD, TEXT or FOT. fieldArgs gets the name's parts.
        /// </summary>
        public static bool DocumentFieldIsValidPyramidField(ref string[] fieldArgs, string formField)
        {
            int number;
            fieldArgs = formField.Split('_');
            return fieldArgs.Length == 4 && fieldArgs[0] == "PYOF" &&
                   Array.IndexOf(new string[] { "HUVUD", "ARTRAD", "TEXT", "FOT" }, fieldArgs[1]) >= 0 &&
                   Int32.TryParse(fieldArgs[2], out number) && Int32.TryParse(fieldArgs[3], out number);
        }

        /// <summary>
        /// Whether the value names an image file (by its extension); the image is gsBmpPath + value.
        /// </summary>
        public static bool isImage(string value)
        {
            int dot = value.LastIndexOf('.');
            return dot >= 0 && Array.IndexOf(new string[] { "bmp", "jpg", "jpeg", "gif", "png", "tif", "tiff", "wmf", "emf" },
                                              value.Substring(dot + 1).ToLower()) >= 0;
        }

        /// <summary>
        /// Word's counterpart of OpenOfficeWriter.AddFieldsToWrkTables: head and foot fields get
        /// their values; the first table keeps its caption row and gets one row per data row in
        /// place of its article row (row 2) and text row (row 3), filled by the columns of their
        /// PYOF_ARTRAD and PYOF_TEXT fields (text rows as text).
        /// </summary>
        private void FillWordDocument()
        {
            object formFields = Get(wordDocument, "Formfields");
            // Last first, since a filled field leaves the collection.
            for (int i = (int)Get(formFields, "Count"); i >= 1; i--)
            {
                object field = Call(formFields, "Item", i);
                string[] fieldArgs = null;
                if (!DocumentFieldIsValidPyramidField(ref fieldArgs, (string)Get(field, "Name")))
                    continue;
                Hashtable dnrs = fieldArgs[1] == "HUVUD" ? hds : fieldArgs[1] == "FOT" ? fds : null;
                if (dnrs != null && dnrs[Int32.Parse(fieldArgs[2])] != null)
                    SetWordRange(Get(field, "Range"), (dnrType)dnrs[Int32.Parse(fieldArgs[2])]);
            }

            object tables = Get(wordDocument, "Tables");
            if ((int)Get(tables, "Count") == 0)
                return;
            object table = Call(tables, "Item", 1);
            int colCount = (int)Get(Get(table, "Columns"), "Count");
            Hashtable artCols = WordRowDnrs(table, 2, colCount, "ARTRAD");
            Hashtable textCols = WordRowDnrs(table, 3, colCount, "TEXT");
            object rows = Get(table, "Rows");
            for (int i = 0; i < artRowCount; i++)
                Call(rows, "Add", Call(rows, "Item", 2));
            Call(Call(rows, "Item", artRowCount + 3), "Delete");
            Call(Call(rows, "Item", artRowCount + 2), "Delete");
            for (int row = 1; row <= artRowCount; row++)
            {
                bool art = myRows.artRows.ContainsKey(row);
                Hashtable dnrs = art ? ((artRowType)myRows.artRows[row]).dnrs : ((textRowType)myRows.textRows[row]).dnrs;
                Hashtable cols = art ? artCols : textCols;
                for (int col = 1; col <= colCount; col++)
                    if (cols[col] != null && dnrs[cols[col]] != null)
                    {
                        object range = Get(Call(table, "Cell", row + 1, col), "Range");
                        if (art)
                            SetWordRange(range, (dnrType)dnrs[cols[col]]);
                        else
                            Set(range, "Text", ((dnrType)dnrs[cols[col]]).value);
                    }
            }
        }

        /// <summary>
        /// Column (1..n) to data number for the fields of the given type in one table row.
        /// </summary>
        private static Hashtable WordRowDnrs(object table, int row, int colCount, string fieldType)
        {
            Hashtable cols = new Hashtable();
            for (int col = 1; col <= colCount; col++)
            {
                object formFields = Get(Get(Call(table, "Cell", row, col), "Range"), "Formfields");
                for (int i = 1; i <= (int)Get(formFields, "Count"); i++)
                {
                    string[] fieldArgs = null;
                    if (DocumentFieldIsValidPyramidField(ref fieldArgs, (string)Get(Call(formFields, "Item", i), "Name")) &&
                        fieldArgs[1] == fieldType)
                        cols[col] = Int32.Parse(fieldArgs[2]);
                }
            }
            return cols;
        }

        /// <summary>
        /// Puts the value in place of the range, or the image it names when that file exists.
        /// </summary>
        private void SetWordRange(object range, dnrType dnr)
        {
            if (!isImage(dnr.value))
            {
                Set(range, "Text", dnr.value);
                return;
            }
            Set(range, "Text", "");
            if (File.Exists(PC1.gsBmpPath + dnr.value))
                Call(Get(range, "InlineShapes"), "AddPicture", PC1.gsBmpPath + dnr.value);
        }

        private static object Get(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);
        }

        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }

        private static void Set(object o, string name, object value)
        {
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { value });
        }

        /// <summary>
        /// Mono has no COM registry and throws here: then, as VB's CreateObject does on Mono, the
        /// class marked with this ProgId is taken from the assemblies in the program's folder.
        /// </summary>
        public static Type TypeFromProgID(string progId)
        {
            try { return Type.GetTypeFromProgID(progId, true); }
            catch (NotImplementedException)
            {
                foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    try
                    {
                        foreach (Type t in Assembly.LoadFrom(dll).GetExportedTypes())
                            foreach (ProgIdAttribute a in t.GetCustomAttributes(typeof(ProgIdAttribute), false))
                                if (a.Value == progId)
                                    return t;
                    }
                    catch (Exception) { } // not an assembly, or one whose types cannot be loaded here
                throw;
            }
        }

        /// <summary>
        /// The office's process, or null when no such process runs (as with an office inside this program).
        /// </summary>
        private static Process OfficeProcess(string name)
        {
            Process[] found = Process.GetProcessesByName(name);
            return found.Length > 0 ? found[0] : null;
        }
    }
}
