/*
 * COM-visible class exposed only through IEntryPoint. It holds one OpenOffice wrapper for its
 * lifetime and routes each call to the insert-field dialog or to document creation.
 */
using System;
using System.Runtime.InteropServices;

namespace PyramidOpenOfficeExtension
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("330FF3CE-B5BD-45ef-B41B-21EE203B0FCF")]
    public class EntryPoint : IEntryPoint
    {
        OpenOffice m_OpenOffice = null;

        public EntryPoint()
        {
            this.m_OpenOffice = new OpenOffice();
        }

        public void InsertField()
        {
            if (m_OpenOffice.GetRemoteComponent() == false)
                return;

            // The dialog is shown only when the data file has loaded, and the using block disposes
            // it afterwards.
            using (var m_FrmInsFld = new FrmInsFld(m_OpenOffice))
            {
                if (m_FrmInsFld.DoSumInitialStuff())
                {
                    m_FrmInsFld.ShowDialog();
                }
            }
        } // End of InsertField

        public void NewPyrActivity(String filePath)
        {
            System.Windows.Forms.MessageBox.Show("Funktionen är ännu ej implementerad!",
                "Pyramid", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the text between '&lt;n&gt;' and '&lt;/n&gt;'; e.g. for
        /// '&lt;1&gt;C:\a.odt&lt;/1&gt;&lt;2&gt;1&lt;/2&gt;', num 1 gives 'C:\a.odt' and num 2
        /// gives '1'. When both tags are missing, Substring gets a negative length and throws,
        /// which PickFileAndInsert catches.
        /// </summary>
        private string FixArg(string args, byte num)
        {
            int start = 0, slut = 0;
            string startNum = "<" + num.ToString() + ">";
            string slutNum = "</" + num.ToString() + ">";
            start = args.IndexOf(startNum);
            slut = args.IndexOf(slutNum);
            if (start > slut || slut == 0) return "";

            string word = args.Substring(start + startNum.Length, slut - start - startNum.Length);
            return word;
        }

        public void PickFileAndInsert(String args)
        {
            String[] args1;
            try
            {
                // The first value is the save path and the second is the template flag, where '1'
                // means asking for a template file.
                args1 = new String[] { FixArg(args, 1), FixArg(args, 2) };
            }
            catch (Exception ex)
            {
                ExceptionBox.Show(ex, "Fel i argument-passning i PickFileAndInsert. (099).");
                return;
            }
            m_OpenOffice.CreateDocFromFilePicker(args1[0], args1[1]);
        } // End of void PickFileAndInsert
    }
}
