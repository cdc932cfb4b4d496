/*
 * Shows the head, foot, article-row and text-row data numbers from four tables as sorted
 * two-column lists on tabs. On the insert button it adds a named input field at the cursor of
 * either a Word document, through late-bound reflection calls, or an OpenOffice Writer document,
 * through OpenOfficeWriter. The field name is a tab-specific prefix plus the selected data number
 * plus a numeric suffix from AdjustFormFieldName that keeps it unique in the document. The
 * constructor fixes the back end, and a null m_OpenOfficeWriter means Word. Insertion failures go
 * to subscribers through SendMessage and are not shown here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Reflection;

namespace PyXML2Word
{
    public class Form2 : Form
    {
        /// <summary>
        /// Subscribers receive errors as MsgArgs; the form itself never displays them.
        /// </summary>
        public delegate void SendMessageDelegate(object sender, MsgArgs args);
        public event SendMessageDelegate SendMessage;

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TabPage tabFoot;
        private System.Windows.Forms.TabPage tabHead;
        private System.Windows.Forms.ListView listHead;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.ListView listFoot;
        private System.Windows.Forms.TabPage tabArticle;
        private System.Windows.Forms.ListView listArticle;
        private System.Windows.Forms.TabPage tabText;
        private System.Windows.Forms.ListView listText;

        /// <summary>
        /// Keyed by integer data number with Form1.dnrType values; Form2_Load reads the keys as int
        /// and each value's name for the second column, and fds below follows the same rule.
        /// </summary>
        public Hashtable hds;
        public Hashtable fds;
        public Form1.artRowsType myRows;
        /// <summary>
        /// Non-null only when the constructor received an OpenOfficeWriter; every insert and name
        /// check tests it to choose between Writer and Word.
        /// </summary>
        private OpenOfficeWriter m_OpenOfficeWriter;
        /// <summary>
        /// Late-bound Word application; every call on it goes through InvokeMember.
        /// </summary>
        object WordApplication;
        /// <summary>
        /// Word's active document, re-read on each insert in button1_Click; FormNameExists reads
        /// it, so it must be set before AdjustFormFieldName runs on the Word path.
        /// </summary>
        object document;


        /// <summary>
        /// Event payload bundling the caught exception, a user message and a flag telling the
        /// receiver whether to end the process; the insert failure sends it with the flag false.
        /// </summary>
        public class MsgArgs : EventArgs
        {
            #region DATA
            private Exception ex;
            private string msg;
            private bool killPr;
            #endregion

            #region PROPERTIES
            public Exception Ex
            {
                get { return ex; }
            }

            public string Msg
            {
                get { return msg; }
            }

            public bool KillProcess
            {
                get { return killPr; }
            }
            #endregion

            public MsgArgs(Exception ex, string msg, bool killPr)
            {
                this.ex = ex;
                this.msg = msg;
                this.killPr = killPr;
            }
        }

        private IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Name values given to the tab pages here are compared as strings in button1_Click, so
        /// renaming a tab page breaks insertion for it; each list view has MultiSelect off, so
        /// SelectedItems[0] is the single chosen row.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.tabFoot = new System.Windows.Forms.TabPage();
            this.listFoot = new System.Windows.Forms.ListView();
            this.tabHead = new System.Windows.Forms.TabPage();
            this.listHead = new System.Windows.Forms.ListView();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabArticle = new System.Windows.Forms.TabPage();
            this.listArticle = new System.Windows.Forms.ListView();
            this.tabText = new System.Windows.Forms.TabPage();
            this.listText = new System.Windows.Forms.ListView();
            this.tabFoot.SuspendLayout();
            this.tabHead.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabArticle.SuspendLayout();
            this.tabText.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(164, 351);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Infoga";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(245, 351);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "Stäng";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // tabFoot
            // 
            this.tabFoot.Controls.Add(this.listFoot);
            this.tabFoot.Location = new System.Drawing.Point(4, 22);
            this.tabFoot.Name = "tabFoot";
            this.tabFoot.Padding = new System.Windows.Forms.Padding(3);
            this.tabFoot.Size = new System.Drawing.Size(303, 311);
            this.tabFoot.TabIndex = 1;
            this.tabFoot.Text = "Fot";
            this.tabFoot.UseVisualStyleBackColor = true;
            // 
            // listFoot
            // 
            this.listFoot.GridLines = true;
            this.listFoot.Location = new System.Drawing.Point(6, 6);
            this.listFoot.MultiSelect = false;
            this.listFoot.Name = "listFoot";
            this.listFoot.ShowGroups = false;
            this.listFoot.Size = new System.Drawing.Size(289, 299);
            this.listFoot.TabIndex = 1;
            this.listFoot.UseCompatibleStateImageBehavior = false;
            this.listFoot.View = System.Windows.Forms.View.Details;
            // 
            // tabHead
            // 
            this.tabHead.Controls.Add(this.listHead);
            this.tabHead.Location = new System.Drawing.Point(4, 22);
            this.tabHead.Name = "tabHead";
            this.tabHead.Padding = new System.Windows.Forms.Padding(3);
            this.tabHead.Size = new System.Drawing.Size(303, 311);
            this.tabHead.TabIndex = 0;
            this.tabHead.Text = "Huvud";
            this.tabHead.UseVisualStyleBackColor = true;
            // 
            // listHead
            // 
            this.listHead.GridLines = true;
            this.listHead.Location = new System.Drawing.Point(6, 6);
            this.listHead.MultiSelect = false;
            this.listHead.Name = "listHead";
            this.listHead.ShowGroups = false;
            this.listHead.Size = new System.Drawing.Size(289, 299);
            this.listHead.TabIndex = 0;
            this.listHead.UseCompatibleStateImageBehavior = false;
            this.listHead.View = System.Windows.Forms.View.Details;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabHead);
            this.tabControl1.Controls.Add(this.tabArticle);
            this.tabControl1.Controls.Add(this.tabText);
            this.tabControl1.Controls.Add(this.tabFoot);
            this.tabControl1.Location = new System.Drawing.Point(9, 9);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(311, 337);
            this.tabControl1.TabIndex = 3;
            // 
            // tabArticle
            // 
            this.tabArticle.Controls.Add(this.listArticle);
            this.tabArticle.Location = new System.Drawing.Point(4, 22);
            this.tabArticle.Name = "tabArticle";
            this.tabArticle.Size = new System.Drawing.Size(303, 311);
            this.tabArticle.TabIndex = 2;
            this.tabArticle.Text = "Artikelrad";
            this.tabArticle.UseVisualStyleBackColor = true;
            // 
            // listArticle
            // 
            this.listArticle.GridLines = true;
            this.listArticle.Location = new System.Drawing.Point(6, 6);
            this.listArticle.MultiSelect = false;
            this.listArticle.Name = "listArticle";
            this.listArticle.ShowGroups = false;
            this.listArticle.Size = new System.Drawing.Size(289, 299);
            this.listArticle.TabIndex = 1;
            this.listArticle.UseCompatibleStateImageBehavior = false;
            this.listArticle.View = System.Windows.Forms.View.Details;
            // 
            // tabText
            // 
            this.tabText.Controls.Add(this.listText);
            this.tabText.Location = new System.Drawing.Point(4, 22);
            this.tabText.Name = "tabText";
            this.tabText.Size = new System.Drawing.Size(303, 311);
            this.tabText.TabIndex = 3;
            this.tabText.Text = "Textrad";
            this.tabText.UseVisualStyleBackColor = true;
            // 
            // listText
            // 
            this.listText.GridLines = true;
            this.listText.Location = new System.Drawing.Point(7, 6);
            this.listText.MultiSelect = false;
            this.listText.Name = "listText";
            this.listText.ShowGroups = false;
            this.listText.Size = new System.Drawing.Size(289, 299);
            this.listText.TabIndex = 2;
            this.listText.UseCompatibleStateImageBehavior = false;
            this.listText.View = System.Windows.Forms.View.Details;
            // 
            // Form2
            // 
            this.BackColor = System.Drawing.Color.LightGray;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(331, 378);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form2";
            this.Text = " Pyramid - Infoga fält ";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Form2_Load);
            this.tabFoot.ResumeLayout(false);
            this.tabHead.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabArticle.ResumeLayout(false);
            this.tabText.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Walks Word's form field collection with 1-based indexes from 1 to Count and compares
        /// each Name with sIn by exact, case-sensitive equality; it keeps scanning after a match
        /// and returns true if any field matched.
        /// </summary>
        public bool FormNameExists(string sIn)
        {
            object formfields = document.GetType().InvokeMember("Formfields", BindingFlags.GetProperty, null, document, null);
            object count = formfields.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, formfields, null);
            int icount = (int)count;
            bool bFound = false;

            for (int i = 1; i <= icount; i++)
            {
                object item = formfields.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, formfields, new object[] { i });
                object dataName = item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null);
                string name = (string)dataName;
                if (sIn == name)
                {
                    bFound = true;
                }
            }

            return bFound;

        }//FormNameExists

        /// <summary>
        /// Always appends a suffix, even when sIn itself is unused: it tries sIn_1, sIn_2 and so on
        /// until the active back end reports the name free, and the loop runs until such a name is
        /// found. For example, if PYOF_FOT_5_1 and PYOF_FOT_5_2 exist, sIn becomes PYOF_FOT_5_3.
        /// </summary>
        private void AdjustFormFieldName(ref string sIn)
        {
            int i = 1;
            bool bOk = false;
            string newName = "";

            while (bOk == false)
            {
                newName = sIn + "_" + i.ToString();

                if (m_OpenOfficeWriter == null)
                {
                    bOk = !FormNameExists(newName);
                }
                else
                {
                    bOk = !m_OpenOfficeWriter.FormNameExists(newName);

                }
                i = i + 1;
            }//while

            sIn = newName;

        }//AdjustFormFieldName

        /// <summary>
        /// app decides the back end: an OpenOfficeWriter instance selects Writer, and anything else
        /// is stored as the Word application object.
        /// </summary>
        public Form2(Hashtable headDnrs, Hashtable footDnrs, Form1.artRowsType _myRows, object app)
        {
            InitializeComponent();

            hds = headDnrs;
            fds = footDnrs;
            myRows = _myRows;
            if (app is OpenOfficeWriter)
            {
                m_OpenOfficeWriter = (OpenOfficeWriter)app;
            }
            else
            {
                WordApplication = app;
            }

        }

        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fills each of the four lists the same way: copy the table keys into an int array, sort
        /// it numerically so 2 precedes 10, and add one row per key with the data number as text
        /// and the description name as a subitem.
        /// </summary>
        private void Form2_Load(object sender, EventArgs e)
        {
            ColumnHeader colA = new ColumnHeader();
            ColumnHeader colB = new ColumnHeader();
            ColumnHeader col1 = new ColumnHeader();
            ColumnHeader col2 = new ColumnHeader();

            colA.Text = "Datanummer";
            colB.Text = "Benämning";

            col1.Text = "Datanummer";
            col2.Text = "Benämning";

            listHead.Columns.Add(colA);
            listHead.Columns.Add(colB);
            // Only the name column is widened; the number column keeps its default width.
            listHead.Columns[1].Width = 300;

            int[] myKeys = new int[hds.Count];
            // Copying into an int array requires every key to be a boxed int; a key of another
            // type makes the copy throw.
            hds.Keys.CopyTo(myKeys, 0);
            Array.Sort(myKeys);
            ListViewItem myItem;
            for (int i = 0; i < myKeys.Length; i++)
            {
                myItem = listHead.Items.Add(myKeys[i].ToString());
                Form1.dnrType myDnrT = (Form1.dnrType)hds[myKeys[i]];
                myItem.SubItems.Add(myDnrT.name);
            }

            listFoot.Columns.Add(col1);
            listFoot.Columns.Add(col2);
            listFoot.Columns[1].Width = 300;

            myKeys = new int[fds.Count];
            fds.Keys.CopyTo(myKeys, 0);
            Array.Sort(myKeys);

            for (int i = 0; i < myKeys.Length; i++)
            {
                myItem = listFoot.Items.Add(myKeys[i].ToString());
                Form1.dnrType myDnrT = (Form1.dnrType)fds[myKeys[i]];
                myItem.SubItems.Add(myDnrT.name);
            }

            ColumnHeader colA3 = new ColumnHeader();
            ColumnHeader colB4 = new ColumnHeader();

            colA3.Text = "Datanummer";
            colB4.Text = "Benämning";

            listArticle.Columns.Add(colA3);
            listArticle.Columns.Add(colB4);
            listArticle.Columns[1].Width = 300;

            // Article and text rows come from the row descriptor tables on myRows instead of the
            // constructor's hashtables.
            myKeys = new int[myRows.artRowDescr.Count];
            myRows.artRowDescr.Keys.CopyTo(myKeys, 0);
            Array.Sort(myKeys);

            for (int i = 0; i < myKeys.Length; i++)
            {
                myItem = listArticle.Items.Add(myKeys[i].ToString());
                Form1.dnrType myDnrT = (Form1.dnrType)myRows.artRowDescr[myKeys[i]];
                myItem.SubItems.Add(myDnrT.name);
            }

            ColumnHeader colA2 = new ColumnHeader();
            ColumnHeader colB2 = new ColumnHeader();

            colA2.Text = "Datanummer";
            colB2.Text = "Benämning";

            listText.Columns.Add(colA2);
            listText.Columns.Add(colB2);
            listText.Columns[1].Width = 300;

            myKeys = new int[myRows.textRowDescr.Count];
            myRows.textRowDescr.Keys.CopyTo(myKeys, 0);
            Array.Sort(myKeys);

            for (int i = 0; i < myKeys.Length; i++)
            {
                myItem = listText.Items.Add(myKeys[i].ToString());
                Form1.dnrType myDnrT = (Form1.dnrType)myRows.textRowDescr[myKeys[i]];
                myItem.SubItems.Add(myDnrT.name);
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void listBox1_SelectedIndexChanged_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds the field name from the selected tab's prefix and the chosen data number, for
        /// example PYOF_ARTRAD_ with 17 gives PYOF_ARTRAD_17, then makes it unique and inserts it
        /// at the cursor.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {

            string selText = "";
            string prfx = "";

            string whichTab = tabControl1.SelectedTab.Name;
            // With no row selected, SelectedItems[0] throws; the empty catch leaves selText empty,
            // so the click does nothing.
            try
            {
                if (whichTab == "tabHead")
                {
                    selText = listHead.SelectedItems[0].Text;
                    prfx = "PYOF_HUVUD_";
                }
                else if (whichTab == "tabFoot")
                {
                    selText = listFoot.SelectedItems[0].Text;
                    prfx = "PYOF_FOT_";
                }
                else if (whichTab == "tabArticle")
                {
                    selText = listArticle.SelectedItems[0].Text;
                    prfx = "PYOF_ARTRAD_";
                }
                else if (whichTab == "tabText")
                {
                    selText = listText.SelectedItems[0].Text;
                    prfx = "PYOF_TEXT_";
                }
            }
            catch
            {

            }

            if (selText != "")
            {
                prfx += selText;
                try
                {
                    if (m_OpenOfficeWriter == null)
                    {
                        // Re-read the active document on every click so FormNameExists and the Add
                        // call target the document the user has open now.
                        document = WordApplication.GetType().InvokeMember("ActiveDocument", BindingFlags.GetProperty, null, WordApplication, null);
                        AdjustFormFieldName(ref prfx);
                        // The field is added over the current selection's range and only then
                        // given the unique name.
                        object selection = WordApplication.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, WordApplication, null);
                        object range = selection.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, selection, null);

                        object myFields = document.GetType().InvokeMember("Formfields", BindingFlags.GetProperty, null, document, null);
                        object myField = myFields.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, myFields, new object[] { range, 70 });
                        myField.GetType().InvokeMember("Name", BindingFlags.SetProperty, null, myField, new object[] { prfx });
                    }
                    else
                    {
                        AdjustFormFieldName(ref prfx);
                        m_OpenOfficeWriter.AddInputFieldToDocument(prfx);
                    }
                }
                catch (Exception ex)
                {
                    MsgArgs args = new MsgArgs(ex, "Kan inte lägga till fältet i markerad position. (089)", false);
                    if (this.SendMessage != null)
                        this.SendMessage(this, args);
                }

            }

        }
    }
}
