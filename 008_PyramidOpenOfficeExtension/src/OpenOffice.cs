/*
 * Wraps the UNO bridge to a running office suite for two jobs: inserting an input field at the
 * cursor of the current document, and creating a new document whose input fields are filled from
 * the data file before it is saved. GetRemoteComponent connects through the named pipe and stores
 * the current component, which AddInputFieldToDocument then uses, so it must be called first.
 * CreateDocFromFilePicker bootstraps its own context, loads a template or a blank document into
 * xComponent, then runs FillTextFields and SaveDocument on it. Field hints link the two jobs: a
 * hint of 'D' plus the record number is written on insert and looked up on fill.
 */
using System;
using System.IO;
using unoidl.com.sun.star.bridge;
using unoidl.com.sun.star.uno;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.connection;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.drawing;
using unoidl.com.sun.star.presentation;
using unoidl.com.sun.star.awt;
using unoidl.com.sun.star.awt.tree;
using unoidl.com.sun.star.util;
using unoidl.com.sun.star.text;
using unoidl.com.sun.star.accessibility;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.style;
using unoidl.com.sun.star.document;
using unoidl.com.sun.star.ui.dialogs;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PyramidOpenOfficeExtension
{
    [ComVisibleAttribute(false)]
    internal class OpenOffice : IDisposable
    {
        #region Specials
        //  Implementation of the IDisposable pattern
        private bool disposed = false;

        /// <summary>
        /// Win32 show-window values for the ShellExecute import below; several names share a
        /// number, e.g. SW_NORMAL and SW_SHOWNORMAL are both 1.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        [DllImport("shell32.dll")]
        static extern IntPtr ShellExecute(IntPtr hwnd, String lpOperation, String lpFile, String lpParameters, String lpDirectory, ShowCommands nShowCmd);
        #endregion

        #region Members
        /// <summary>
        /// Set by FillTextFields just before List.Find, so the GetField predicate, which receives
        /// only the record, has a value to compare against.
        /// </summary>
        private string searchVal = "";
        private const string UNO_RESOLVER_SOCK_COMP = "uno:socket,host=localhost,port=2002;urp;StarOffice.ComponentContext";
        /// <summary>
        /// Pipe connection strings; the pipe name must match the office's -accept argument, as used
        /// in StartPipeListener.
        /// </summary>
        private const string UNO_RESOLVER_PIPE_COMP = "uno:pipe,name=PYRAMID;urp;StarOffice.ComponentContext";
        private const string UNO_RESOLVER_PIPE_SERV = "uno:pipe,name=PYRAMID;urp;StarOffice.ServiceManager";

        /// <summary>
        /// Factory URLs that make loadComponentFromURL open a new empty Writer or Calc document.
        /// </summary>
        private const string FILE_WRITER = "private:factory/swriter";
        private const string FILE_CALC = "private:factory/scalc";

        private XComponentContext xLocalContext;
        private XMultiComponentFactory xLocalServiceManager;
        private XUnoUrlResolver xURLResolver;
        private XComponentContext xRemoteComponentContext;
        private XMultiServiceFactory xRemoteFactory;
        private XDesktop xRemoteDesktop = null;
        private XComponentLoader xComponentLoader;
        private XComponent xComponent = null;
        private XTextDocument xTextDocument = null;
        private XController xController = null;
        private XFrame xFrame = null;
        private XTextViewCursor xTextViewCursor = null;
        #endregion

        #region Constructor
        internal OpenOffice()
        {   
        }
        #endregion

        #region Help Methods
        /// <summary>
        /// Maps an upper-case extension to the export filter name passed to storeAsURL; e.g. '.ODT'
        /// gives 'writer8', and any other extension gives an empty name.
        /// </summary>
        private string GetFileFilter(string sExtension)
        {
            string fileExt = sExtension.ToUpper();
            switch (fileExt)
            {
                case ".DOC": return "MS Word 97";
                case ".DOCX": return "MS Word 97";
                case ".XLS": return "MS Excel 97";
                case ".XLSX": return "MS Excel 97";
                case ".ODT": return "writer8";
                case ".ODS": return "calc8";
                default: return "";
            }
        }

        private void GetLocalServiceManager()
        {
            xLocalContext = uno.util.Bootstrap.defaultBootstrap_InitialComponentContext();
            xLocalServiceManager = xLocalContext.getServiceManager();
        }

        /// <summary>
        /// Assumes xComponent is a text document; otherwise the cast throws InvalidCastException,
        /// which AddInputFieldToDocument catches and shows. The cursor comes from the current
        /// controller, so it is the user's visible cursor.
        /// </summary>
        private void GetTextDocumentAndTextViewCursor()
        {
            xTextDocument = (XTextDocument)xComponent;
            xController = xTextDocument.getCurrentController();
            xFrame = xController.getFrame();
            xTextViewCursor = ((XTextViewCursorSupplier)xController).getViewCursor();
        }

        //   Starta PIPE lyssnare
        private void StartPipeListener()
        {
            try
            {
                // kolla om officea kör redan, annars starta den med pipevärdena
                var startInfo = new System.Diagnostics.ProcessStartInfo();
                // Starts the office listening on the PYRAMID pipe; any failure, such as the
                // program not being at this fixed path, is swallowed by the empty catch.
                startInfo.FileName = "c:\\program files\\openoffice.org 3\\program\\soffice.bin";
                startInfo.Arguments = " -accept=pipe,name=PYRAMID;urp;";
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.UseShellExecute = false;

                using (System.Diagnostics.Process pp = new System.Diagnostics.Process())
                {
                    pp.StartInfo = startInfo;
                    pp.Start();
                }
            }
            catch (System.Exception)
            {
            }
        }
        #endregion

        #region Office Access Methods
        public bool GetRemoteComponent()
        {
            bool funktionen_ar_startad_innan = false;
            
            try
            {
                // Referens till startade OO hämtas
                GetLocalServiceManager();
                xLocalContext = uno.util.Bootstrap.defaultBootstrap_InitialComponentContext();
                xLocalServiceManager = xLocalContext.getServiceManager();

                // Ransaka begravda resurser
                xURLResolver = (XUnoUrlResolver)xLocalServiceManager.createInstanceWithContext("com.sun.star.bridge.UnoUrlResolver", xLocalContext);

                // Resolving the pipe URL below yields the office's component context; it throws if
                // no office is listening on the PYRAMID pipe, and the catch then shows the error
                // and returns false.
                if (!funktionen_ar_startad_innan)
                {
                    // Piplinan letar...
                    xRemoteComponentContext = xURLResolver.resolve(UNO_RESOLVER_PIPE_COMP) as XComponentContext;
                }
                xRemoteFactory = xRemoteComponentContext.getServiceManager() as XMultiServiceFactory;
                // The Desktop's current component, the document that has focus, goes into
                // xComponent for AddInputFieldToDocument.
                xRemoteDesktop = xRemoteFactory.createInstance("com.sun.star.frame.Desktop") as XDesktop;
                //  Hämta en referens till det aktuella dokumentet
                xComponent = xRemoteDesktop.getCurrentComponent();
            }
            catch (unoidl.com.sun.star.uno.Exception ex)
            {
                ExceptionBox.Show(ex, "Fel vid import av UNO objekt (001).");
                return false;
            }
            catch (System.Exception ex)
            {
                ExceptionBox.Show(ex, "Fel vid import av UNO objekt (002).");
                return false;
            }

            return true;
        }

        public void AddInputFieldToDocument(string name, string content)
        {
            try
            {
                GetTextDocumentAndTextViewCursor();

                // Infoga textfältet i fältets position
                XTextField mInputField = (XTextField)((XMultiServiceFactory)xComponent).createInstance("com.sun.star.text.textfield.Input");
                XPropertySet mXInputField = (XPropertySet)mInputField;
                // Content holds the field's text, and Hint holds the name that FillTextFields
                // later matches.
                mXInputField.setPropertyValue("Content", new uno.Any(content));
                mXInputField.setPropertyValue("Hint", new uno.Any(name));

                XTextRange mTextCursor = xTextViewCursor.getStart();
                uno.Any unoCell = ((XPropertySet)xTextViewCursor).getPropertyValue("Cell");
                // When the cursor is inside a table cell, the field is inserted through that
                // cell's text, because the cursor range belongs to the cell rather than to the
                // body text; outside tables the document body is used.
                if (unoCell.Value != null)
                {
                    XCell oCell = (XCell)unoCell.Value;
                    
                    String cellRef = (String)((XPropertySet)oCell).getPropertyValue("CellName").Value;
                    ((XText)oCell).insertTextContent(mTextCursor, mInputField, false);
                }
                else
                {
                    XText xText = xTextDocument.getText();
                    // Because absorb is false, any selected text is kept, and the field goes at
                    // the start of the cursor.
                    xText.insertTextContent(mTextCursor, mInputField, false);
                }
            }
            catch (System.Exception ex)
            {
                ExceptionBox.Show(ex, "Fel vid 'Infoga fält' (003).");
            }
        }

        private bool GetField(PyWordTxt.TableValues tv)
        {
            // Predicate for List.Find: compares the record's datanr with searchVal, ignoring case.
            return (tv.datanr.ToUpper() == searchVal.ToUpper());
        }

        private void FillTextFields()
        {
            xTextDocument = (XTextDocument)xComponent;
            PyWordTxt m_PyWordTxt = new PyWordTxt();
            // The file is read again here, so a new document gets the file's current values; a
            // failed read leaves the list empty, and the method returns without touching any
            // field.
            m_PyWordTxt.ReadPyWordTxt();

            var m_List_TableValues = m_PyWordTxt.GetAllFields();
            if ((m_List_TableValues == null) || (m_List_TableValues.Count == 0)) return;

            XTextFieldsSupplier xTfs = (XTextFieldsSupplier)xComponent;
            XEnumerationAccess xEA = xTfs.getTextFields();

            XEnumeration xE = xEA.createEnumeration();

            // For all text fields
            while (xE.hasMoreElements())
            {
                // nextElement returns a uno.Any whose Value holds the field object.
                uno.Any element = xE.nextElement();
                XTextField xTextField = (XTextField)element.Value;

                // Only capture input fields (User??)
                if (((XServiceInfo)xTextField).supportsService("com.sun.star.text.textfield.Input"))
                {
                    string cur;
                    try
                    {
                        // NOTE: Information about implements can be found in SDK/docs/idl/namespacecom_1_1sun_1_1star_1_1text_1_1textfield.html
                        cur = (string)((XPropertySet)xTextField).getPropertyValue("Hint").Value;
                    }
                    catch
                    {
                        continue;
                    }

                    // Only hints that start with 'D' or 'd' are treated as record references.
                    if (string.IsNullOrEmpty(cur) || cur.Substring(0, 1).ToUpper() != "D")
                    {
                        continue; // Is not a valid field
                    }

                    // Every 'D' in the upper-cased hint becomes '#', e.g. 'd011' gives '#011', the
                    // datanr form used in the file.
                    searchVal = cur.ToUpper().Replace("D", "#");

                    PyWordTxt.TableValues found = m_List_TableValues.Find(this.GetField);
                    // Find returns a default record when nothing matches, and its null datanr
                    // marks the miss; unmatched fields are left as they are.
                    if (found.datanr == null)
                    {
                        continue;
                    }

                    XTextRange curResultRange = ((XTextContent)xTextField).getAnchor();
                    // Writes the record's value into the range where the field is anchored.
                    curResultRange.setString(found.value);
                }
                // giltigt was user
                else if (((XServiceInfo)xTextField).supportsService("com.sun.star.text.textfield.User"))
                {

                }
            } // End while (xE.hasMoreElements())
        }

        private void GetFileFromFilePicker(out String selUrl)
        {
            XFilePicker filepicker = (XFilePicker)xLocalServiceManager.createInstanceWithContext("com.sun.star.ui.dialogs.OfficeFilePicker", xLocalContext);
            filepicker.setMultiSelectionMode(false);
            ((XExecutableDialog)filepicker).setTitle("Öppna mall (612 - Aktiviteter)");
            ((XExecutableDialog)filepicker).execute();  // Windows-style fildialogruta

            string[] files = filepicker.getFiles();
            // Cancelling yields no files, and the empty URL makes the caller stop.
            selUrl = (files != null && files.Length > 0) ? files[0] : "";
        }

        private bool IsCalcDoc(string sExt)
        {
            // Expects an upper-case extension; '.XLS' is a substring test, so '.XLSX' also counts
            // as Calc, while '.ODS' must match exactly.
            return (sExt.Contains(".XLS") || sExt == ".ODS");
        }

        public void CreateDocFromFilePicker(String saveFile, String template)
        {
            try
            {
                // Referens till startade OO hämtas
                GetLocalServiceManager();

                // This Desktop comes from the freshly bootstrapped local context, not from the
                // pipe connection made in GetRemoteComponent.
                xComponentLoader = (XComponentLoader)xLocalServiceManager.createInstanceWithContext("com.sun.star.frame.Desktop", xLocalContext);
                String url;

                // The save name decides the document kind: a .xls, .xlsx or .ods name makes a Calc
                // document and skips field filling.
                String sExt = new FileInfo(saveFile).Extension.ToUpper();

                if (template == "1")
                {
                    GetFileFromFilePicker(out url);
                    if (url == "") return;

                    string templatePath  = url.Replace("file:///","");
                       templatePath = templatePath.Replace("/","\\");
                    string tmpExt = new FileInfo(templatePath).Extension;
                    if (tmpExt == "") return;
                }
                else
                {
                  url = IsCalcDoc(sExt) ? FILE_CALC : FILE_WRITER;
                }
                // '_blank' opens the template or empty document in a new frame, and the result
                // replaces xComponent for filling and saving.
                xComponent = xComponentLoader.loadComponentFromURL(url, "_blank", 0, new PropertyValue[0]);

                if (!this.IsCalcDoc(sExt))
                {
                    this.FillTextFields();
                }

                this.SaveDocument(saveFile);
            }
            catch (unoidl.com.sun.star.uno.Exception ex)
            {
                ExceptionBox.Show(ex, "Fel i CreateDocFromFilePicker (004).");
            }
            catch (System.Exception ex)
            {
                ExceptionBox.Show(ex, "Fel i CreateDocFromFilePicker (005).");
            }
        }

        public void SaveDocument(string docFileName)
        {
            // A trailing X is dropped first so that .docx and .xlsx names map onto the filter
            // table, e.g. 'C:\D\a.docx' becomes 'C:\D\a.doc' with filter 'MS Word 97'.
            try
            {
                // Kolla om x finns i slutet, ta bort i så fall
                if (docFileName.EndsWith("X", true, System.Globalization.CultureInfo.CurrentCulture))
                    docFileName = docFileName.Substring(0, docFileName.Length - 1);

                string sExtension = new FileInfo(docFileName).Extension.ToUpper();

                string sFilter = this.GetFileFilter(sExtension);
                docFileName = docFileName.Replace(@"\","/");
                if (docFileName.Substring(0,8) != "file:///") docFileName = "file:///" + docFileName;

                PropertyValue[] args = new PropertyValue[2];
                bool sOverwrite = true;
                args[0] = new PropertyValue();
                args[0].Name = "Overwrite";
                // Overwrite set to true replaces an existing file at the target without asking.
                args[0].Value = new uno.Any(sOverwrite);
                args[1] = new PropertyValue();
                args[1].Name =  "FilterName";
                args[1].Value =  new uno.Any(sFilter);

                
                ((XStorable)xComponent).storeAsURL(docFileName, args);

            }
            catch
            {
                // Errors go to the caller, and CreateDocFromFilePicker shows them in an
                // ExceptionBox.
                throw;
            }
        }

        #endregion Office Access Methods

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only clears the bridge references so they can be collected; no document is closed,
            // and a second call does nothing.
            if (!this.disposed)
            {
                xTextViewCursor = null;
                xFrame = null;
                xController = null;
                
                xTextDocument = null;
                xComponent = null;
                xRemoteDesktop = null;
                xRemoteFactory = null;
                xRemoteComponentContext = null;
                xURLResolver = null;
                xLocalContext = null;

                this.disposed = true;
            }
        }
        #endregion

        #region Destructor
        ~OpenOffice()
        {
            Dispose(false);
        }
        #endregion
    }
}
