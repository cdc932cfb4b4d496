/*
 * Drives Word through late-bound COM calls to produce a filled-in document. CreateDoc starts Word,
 * then either shows the File New dialog so the user can pick a template or adds a blank document,
 * and makes Word visible. FillTextFields reads name/value entries through PyWordTxt and writes
 * each value into the matching form field of the active document. SaveDocument then writes the
 * result to the configured path. CreateDoc sets the document and formFields fields before the two
 * private steps run, and searchVal carries the current lookup key from FillTextFields into the
 * GetField predicate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace PyActivityDoc
{
    /// <summary>
    /// Uses members of the MsOffice base (type, officeApplication, TypeFromProgID, AppQuit, SaveAs)
    /// alongside its own document state.
    /// </summary>
    sealed class MsWord : MsOffice
    {
        #region Constructor

        /// <summary>
        /// saveFile is the output path, and an empty string skips saving; template chooses between
        /// the File New dialog and a blank document.
        /// </summary>
        internal MsWord(string saveFile, bool template)
        {
            _saveFile = saveFile;
            _template = template;
        }

        #endregion

        #region Public Methods

        internal void CreateDoc()
        {

            //Start MS Word
            type = TypeFromProgID("Word.Application");
            // Creating an instance of the ProgID type starts Word; every later call is made by
            // member name through InvokeMember, so no compile-time Word types are involved.
            officeApplication = Activator.CreateInstance(type);

            //Access the documents
            object documents  = type.InvokeMember("Documents", BindingFlags.GetProperty, null, officeApplication, null);

            //Create or open file
            //Template
            if (_template)
            {
                object Dialogs = type.InvokeMember("Dialogs", BindingFlags.GetProperty, null, officeApplication, null);
                object Dialog = Dialogs.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, Dialogs, new Object[] { WdWordDialog.wdDialogFileNew });
                object Ret = Dialog.GetType().InvokeMember("Show", BindingFlags.InvokeMethod, null, Dialog, null);
                // Show's result is parsed from its string form; any value other than -1 quits Word
                // and ends CreateDoc before anything is filled or saved.
                int iRet = Int32.Parse(Ret.ToString());
                if (iRet != -1)
                {
                    AppQuit();
                    return;
                }
            }
            //New
            else
            {
                // The added document is not kept here because ActiveDocument is read next in both
                // branches.
                documents.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, documents, null);
            }
            //Get active document
            document = type.InvokeMember("ActiveDocument", BindingFlags.GetProperty, null, officeApplication, null);
            //Get form fields
            formFields = document.GetType().InvokeMember("Formfields", BindingFlags.GetProperty, null, document, null);

            //Optional
            object nameDoc = document.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, document, null);
            string _docName = (string)nameDoc;
            // Word is made visible and activated before filling, so the user sees the document
            // while its fields are set.
            type.InvokeMember("Visible", BindingFlags.SetProperty, null, officeApplication, new Object[] { true });
            officeApplication.GetType().InvokeMember("Activate", BindingFlags.InvokeMethod, null, officeApplication, null);

            //Fill in the form fields
            FillTextFields();

            //Save new file
            SaveDocument();
        }


        #endregion


        #region Private Methods


        /// <summary>
        /// Predicate for List.Find that compares an entry's datanr with searchVal, ignoring case on
        /// both sides.
        /// </summary>
        private bool GetField(PyWordTxt.TableValues tv)
        {
            return tv.datanr.ToUpper() == searchVal.ToUpper();
        }

        private void FillTextFields()
        {
            PyWordTxt pwTxt = new PyWordTxt();
            pwTxt.ReadPyWordTxt();

            List<PyWordTxt.TableValues> tvList = pwTxt.GetAllFields();
            // With no entries the fields are left untouched, and CreateDoc still goes on to save.
            if (tvList == null || tvList.Count == 0) return;

            //First of all, check if there are textfields in active document
            formFields = document.GetType().InvokeMember("Formfields", BindingFlags.GetProperty, null, document, null);
            object count = formFields.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, formFields, null);
            // Count comes back boxed and is unboxed as int; fieldValues gets one slot per form
            // field, and slots for skipped or unmatched fields keep a null name.
            int numOfFields = (int)count;

            //If there are textfields, match textfields with content in textfile
            FieldValues[] fieldValues = new FieldValues[numOfFields];
            for (int i = 0; i < numOfFields; i++)
            {
                // Word's collection is indexed from 1, hence i + 1.
                object docField = formFields.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, formFields, new Object[] { i + 1 });
                //Match name

                object nameFormField = docField.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, docField, null);
                string fieldName = (string)nameFormField;
                // Only fields whose name starts with D in either case take data; all others are
                // skipped.
                if (fieldName.Substring(0, 1).ToUpper() != "D") continue;

                // For a field named d12, searchVal becomes "#12", so it matches the entry whose
                // datanr is #12 in any case.
                searchVal = "#" + fieldName.Substring(1).ToUpper(); //Predicate cannot point to variable 
                PyWordTxt.TableValues tv = tvList.Find(GetField);
                // A found entry is recognised by a non-null datanr; with no match the slot stays
                // empty and the field is not written.
                if (tv.datanr != null)
                {
                    fieldValues[i].name = fieldName;
                    fieldValues[i].value = tv.value;
                }
            }

            //Set value in corresponding textfields
            for (int i = 0; i < fieldValues.Length; i++)
            {
                // The second pass looks each field up by its stored name rather than by position,
                // then writes the value to that field's Range.Text.
                if (!string.IsNullOrEmpty(fieldValues[i].name))
                {
                    object docField = formFields.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, formFields, new Object[] { fieldValues[i].name });
                    docField = docField.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, docField, null);

                    docField.GetType().InvokeMember("Text", BindingFlags.SetProperty, null, docField, new Object[] { fieldValues[i].value });
                }
            }
        }

        private void SaveDocument()
        {
            //Save document
            if (_saveFile == "") return;
            try
            {
                // Creating the directory first lets the save target a folder that does not exist
                // yet.
                FileInfo fil = new FileInfo(_saveFile);
                //Check directory
                if (!fil.Directory.Exists) fil.Directory.Create();
                //File format
                Object[] saveOptions = new Object[1];
                // A name ending in .odt in any case gets a second argument so Word saves as
                // OpenDocument text; other names pass only the path and leave the format to Word.
                if (_saveFile.EndsWith(".odt", true, CultureInfo.CurrentCulture))
                {
                    saveOptions = new Object[2];
                    saveOptions[1] = WdSaveFormat.wdFormatOpenDocumentText;
                }
                // The path is always the first argument, and any existing file there is deleted
                // before the save so the new one replaces it.
                saveOptions[0] = _saveFile;
                //removing old file
                File.Delete(_saveFile);
                //Save as new file name
                SaveAs(document, saveOptions);
            }
            catch (Exception e)
            {
                // Any failure in these steps, including the save itself, is shown to the user
                // together with the path instead of being thrown, so CreateDoc completes either
                // way.
                ExceptionBox.Show(e, "Kunde inte spara dokument, kontrollera bla filnamnet\n'" + _saveFile +
                                     "' alt. spara manuellt. (094)");
            }
        }

        #endregion


        #region Private Fields and Constants

        /// <summary>
        /// Filter string in display|pattern pairs covering Word and OpenOffice Writer template
        /// extensions.
        /// </summary>
        private const string FILE_FILTER = "MS Word-mall|*.dot;*.dotx|OpenOffice Writer-mall|*.ott";



        private object document;
        private object formFields;
        private string searchVal = "";

        /// <summary>
        /// Pairs a form field's name with the value to write; a default instance has a null name,
        /// which marks a field to skip.
        /// </summary>
        struct FieldValues
        {
            public string name;
            public string value;
        }

        /// <summary>
        /// Values are sent to Word as plain numbers, so they must equal Word's own constants;
        /// several names share a value (0, 1 and 7).
        /// </summary>
        enum WdSaveFormat
        {
            wdFormatDocument = 0,
            wdFormatDocument97 = 0,
            wdFormatTemplate = 1,
            wdFormatTemplate97 = 1,
            wdFormatText = 2,
            wdFormatTextLineBreaks = 3,
            wdFormatDOSText = 4,
            wdFormatDOSTextLineBreaks = 5,
            wdFormatRTF = 6,
            wdFormatUnicodeText = 7,
            wdFormatEncodedText = 7,
            wdFormatHTML = 8,
            wdFormatWebArchive = 9,
            wdFormatFilteredHTML = 10,
            wdFormatXML = 11,
            wdFormatXMLDocument = 12,
            wdFormatXMLDocumentMacroEnabled = 13,
            wdFormatXMLTemplate = 14,
            wdFormatXMLTemplateMacroEnabled = 15,
            wdFormatDocumentDefault = 16,
            wdFormatPDF = 17,
            wdFormatXPS = 18,
            wdFormatFlatXML = 19,
            wdFormatFlatXMLMacroEnabled = 20,
            wdFormatFlatXMLTemplate = 21,
            wdFormatFlatXMLTemplateMacroEnabled = 22,
            wdFormatOpenDocumentText = 23,
        }

        /// <summary>
        /// Index passed to Dialogs.Item to fetch the dialog shown in template mode.
        /// </summary>
        enum WdWordDialog
        {
            wdDialogFileNew = 79,
        }

        #endregion
    }

}
