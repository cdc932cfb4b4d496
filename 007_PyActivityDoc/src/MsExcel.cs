using System;
using System.IO;
using System.Reflection;

namespace PyActivityDoc
{
    /// <summary>
    /// The Excel back end: a workbook, from the template the user picks when asked or else a blank
    /// one, saved to the path given on the command line. Its cells are not filled.
    /// </summary>
    sealed class MsExcel : MsOffice
    {
        #region Constructor

        internal MsExcel(string saveFile, bool template)
        {
            _saveFile = saveFile;
            _template = template;
        }

        #endregion

        #region Public Methods

        internal void CreateSheet()
        {
            //Start MS Excel
            type = TypeFromProgID("Excel.Application");
            officeApplication = Activator.CreateInstance(type);

            //Access the workbooks
            object workbooks = type.InvokeMember("Workbooks", BindingFlags.GetProperty, null, officeApplication, null);

            //Template or blank workbook
            object template = oMissing;
            if (_template)
            {
                string file;
                if (!CommonDialogOpen(FILE_FILTER, out file))
                {
                    AppQuit();
                    return;
                }
                template = file;
            }
            object workbook = workbooks.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, workbooks, new Object[] { template });
            type.InvokeMember("Visible", BindingFlags.SetProperty, null, officeApplication, new Object[] { true });

            //Save new file
            if (_saveFile == "") return;
            try
            {
                FileInfo fil = new FileInfo(_saveFile);
                if (!fil.Directory.Exists) fil.Directory.Create();
                File.Delete(_saveFile);
                SaveAs(workbook, new Object[] { _saveFile });
            }
            catch (Exception e)
            {
                ExceptionBox.Show(e, "Kunde inte spara dokument, kontrollera bla filnamnet\n'" + _saveFile +
                                     "' alt. spara manuellt. (095)");
            }
        }

        #endregion

        #region Private Fields and Constants

        private const string FILE_FILTER = "MS Excel-mall|*.xlt;*.xltx|OpenOffice Calc-mall|*.ots";

        #endregion
    }
}
