/*
 * Dialog that lets the user pick a register, then one of its fields, and inserts that field into
 * the open document through the shared OpenOffice object. DoSumInitialStuff must run before
 * ShowDialog: it loads the records and creates the index map that both selection handlers and the
 * insert button read. Choosing a register rebuilds the field list and the map from row index to
 * record.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PyramidOpenOfficeExtension
{
    [ComVisibleAttribute(false)]
    internal partial class FrmInsFld : Form
    {
        List<PyWordTxt.TableValues> List_TableValues = null;
        /// <summary>
        /// Maps a ListBoxFields row index to its record; it is rebuilt on every register change so
        /// the indexes always match the current list.
        /// </summary>
        Hashtable Hashtable_Fields = null;
        private OpenOffice m_OpenOffice = null;

        internal FrmInsFld(OpenOffice m_OpenOffice)
        {
            InitializeComponent();
            this.m_OpenOffice = m_OpenOffice;
        }

        private void ShowMessageBoxInfo(String msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "Pyramid", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        //  Fyller registerlistan
        private void FillListBoxTables()
        {
            int maxrows;
            foreach (PyWordTxt.TableValues row in this.List_TableValues)
            {
                maxrows = ListBoxTables.Items.Count;
                // A header is added only when it differs from the last one added, which removes
                // repeats because the records of one register are consecutive; a register name
                // that appears again later in the file is listed again.
                if ((maxrows == 0) || (ListBoxTables.Items[maxrows-1].ToString() != row.header))
                {
                    ListBoxTables.Items.Add(row.header);
                }
            }

            // Selecting the first register fires ListBoxTables_SelectedIndexChanged, which fills
            // the field list.
            if (ListBoxTables.Items.Count > 0)
                ListBoxTables.SelectedIndex = 0;
        }

        public bool DoSumInitialStuff()
        {
            this.MaximumSize = this.Size;
            this.MinimumSize = this.Size;

            this.ListBoxTables.Items.Clear();
            this.ListBoxFields.Items.Clear();

            PyWordTxt m_PyWordTxt = new PyWordTxt();
            if (m_PyWordTxt.ReadPyWordTxt() == false)
                return false;

            this.List_TableValues = m_PyWordTxt.GetAllFields();
            // Created before FillListBoxTables, because selecting the first register clears and
            // fills this map.
            Hashtable_Fields = new Hashtable();

            this.FillListBoxTables();
            
            return true;
        }

        private void ButtonInsert_Click(object sender, EventArgs e)
        {
            if (Hashtable_Fields.Count == 0 || ListBoxFields.SelectedIndex < 0)
            {
                string tmp = this.lblSelectField.Text.Replace(":", ""); 
                this.ShowMessageBoxInfo("Ett fält i listan '" + tmp + "' måste vara markerat.");
            }
            else
            {
                PyWordTxt.TableValues tv = (PyWordTxt.TableValues)Hashtable_Fields[ListBoxFields.SelectedIndex];
                // The '#' in datanr becomes 'D' in the field's hint, e.g. '#011' gives 'D011';
                // FillTextFields in OpenOffice turns it back when a new document is filled.
                this.m_OpenOffice.AddInputFieldToDocument(tv.datanr.Replace("#", "D"), tv.value);
            }
        }

        private void ListBoxTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.LabelFieldValue.Text = "";
            this.ListBoxFields.Items.Clear();
            Hashtable_Fields.Clear();
            foreach (PyWordTxt.TableValues tv in this.List_TableValues)
            {
                if (tv.header == ListBoxTables.Text)
                {
                    this.ListBoxFields.Items.Add(tv.descr);
                    Hashtable_Fields.Add(this.ListBoxFields.Items.Count-1,tv);
                }
            }
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void ListBoxFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Hashtable_Fields != null && ListBoxFields.SelectedIndex >= 0)
            {
                PyWordTxt.TableValues tv = (PyWordTxt.TableValues)Hashtable_Fields[ListBoxFields.SelectedIndex];
                this.LabelFieldValue.Text  = tv.value;
            }
        }
    }
}
