/*
 * Drives an OpenOffice.org Writer instance through UNO to open a template, fill its input fields
 * and first table from hashtables of values keyed by number, insert images, add new named input
 * fields and save the result. The required call order is InitiateComponentLoader, which sets
 * environment variables from the registry and bootstraps the office, then LoadDocument, which sets
 * the shared document, text, cursor and frame fields. Those fields are then used by
 * AddFieldsToWrkTables, AddInputFieldToDocument, FormNameExists and SaveDocument.
 * AddFieldsToWrkTables sorts the document's input fields by the type named in their Hint, fills
 * header and footer fields, and then grows the first table to one row per article before writing
 * cell values and images.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using unoidl.com.sun.star.uno;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.text;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.beans;
using System.Drawing;

namespace PyXML2Word
{
    public class OpenOfficeWriter
    {
        private const string HKLM = "HKLM";
        private const string HKCU = "HKCU";
        private const string OO_PATH_SUFFIX = "bin";
        /// <summary>
        /// Registry keys and value names used to find the office installation; the UNO name is
        /// matched as a substring, so any value name containing it counts.
        /// </summary>
        private const string OO_REG_UNO_INSTALL_KEY  = @"Software\OpenOffice.org\UNO\InstallPath";
        private const string OO_REG_UNO_INSTALL_NAME = "OpenOffice.org 3.";
        private const string OO_REG_UNO_ENV_VAR      = "UNO_PATH";
        private const string OO_REG_URE_INSTALL_KEY  = @"Software\OpenOffice.org\Layers\URE\1";
        private const string OO_REG_URE_INSTALL_NAME = "UREINSTALLLOCATION";
        private const string OO_REG_URE_ENV_VAR      = "PATH";
        public  const string WRITER_CAPTION          = "OpenOffice.org Writer";

        /// <summary>
        /// UNO references held for the lifetime of one loaded document; all of them after
        /// componentLoader are replaced on each LoadDocument call.
        /// </summary>
        private XComponentContext localContext = null;
        private XMultiServiceFactory multiServiceFactory = null;
        private XComponentLoader componentLoader = null;
        private XComponent xComponent = null;
        private XTextDocument xTextDocument = null;
        private XText xText = null;
        private XSimpleText xSimpleText = null;
        private XTextCursor xTextCursor = null;
        private XController xController = null;
        private XFrame xFrame = null;
        private XTextViewCursor xTextViewCursor = null;
        private XTextFieldsSupplier xTextFields = null;
        private XNameAccess xNamedTxtFieldMasters = null;
        /// <summary>
        /// Set in AddFieldsToWrkTables and reused by AddFieldsToHeadAndFoot to enumerate the fields
        /// again, so that method depends on this field already being set.
        /// </summary>
        private XEnumerationAccess xEnumTxtFieldsAccess = null;
        private XEnumeration xEnumTxtFields = null;
        /// <summary>
        /// Bitmap table of the document, created on the first image insertion and reused for every
        /// later image.
        /// </summary>
        private XNameContainer xNameContainer = null;
        
        /// <summary>
        /// Static, so every instance shares the path object passed to the most recent constructor
        /// call; the image methods read the image folder from it.
        /// </summary>
        private static Form1.pathClass _PC1;

        public OpenOfficeWriter(Form1.pathClass PC1)
        {
            _PC1 = PC1;
        }

        /// <summary>
        /// Looks up a value under HKCU first and falls back to HKLM only when the key itself is
        /// missing there; target reports which hive supplied the value.
        /// </summary>
        private bool GetRegistryKey(string key, string name, bool contains, out string target, out object value)
        {
            target = "";
            value = null;
            try
            {
                // An attempt is made to use registry settings from current user ...
                string tgt = HKCU;
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key);
                // ... otherwise use local machine setting.
                if (regKey == null)
                {
                    regKey = Registry.LocalMachine.OpenSubKey(key);
                    tgt = HKLM;
                }
                if (regKey != null)
                {
                    // With contains set, the first value whose name includes the given text is
                    // used, for example a value named "OpenOffice.org 3.2" matches "OpenOffice.org
                    // 3.".
                    if (contains)
                    {
                        string[] refs = regKey.GetValueNames();
                        foreach (string findName in refs)
                            if (findName.Contains(name))
                            {
                                value = regKey.GetValue(findName);
                                target = tgt;
                                // Returns false when neither hive has the key or no value name
                                // matches. If the key exists in HKCU, HKLM is not searched even
                                // when the match fails.
                                return true;
                            }
                    }
                    else
                    {
                        value = regKey.GetValue(name);
                        target = tgt;
                        return true;
                    }
                }
                return false;
            }
            catch { return true; }
        }

        // Sets environment variables such that OpenOffice can be located.
        // This will use parameters of the registry.
        private bool SetEnvironmentVariables()
        {
            object value = null;
            string target = "";

            // Setting UNO_PATH variable. This variable holds the OO installation path (purposed for Java).
            if (!GetRegistryKey(OO_REG_UNO_INSTALL_KEY, OO_REG_UNO_INSTALL_NAME, true, out target, out value))
                return false;

            if (value != null)
            {
                try
                {
                    // The bootstrap below reads the variable from this process.
                    System.Environment.SetEnvironmentVariable(OO_REG_UNO_ENV_VAR, value.ToString());
                    string unoPath = System.Environment.GetEnvironmentVariable(OO_REG_UNO_ENV_VAR,
                        target == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
                    // Writes the variable to the persistent User or Machine scope, matching the
                    // hive that supplied the value. The write is skipped when the current value
                    // already contains the path; a failure, such as missing rights for Machine
                    // scope, is only logged.
                    if (unoPath == null || !unoPath.Contains(value.ToString()))
                        System.Environment.SetEnvironmentVariable(OO_REG_UNO_ENV_VAR, value.ToString(),
                            target == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
                }
                catch (System.Exception ex)
                {
                    Log.AddEntry("(04)Fel i SetEnvironmentVariables(): " + ex.Message);
                }
            }

            // Setting PATH variable. This variable holds the UREINSTALLLOCATION path (URE - UNO Runtime Environment) 
            // with the appended suffix "bin".
            value = null;
            target = "";

            // The outcome of this lookup is not used; a missing URE key leaves value null and the
            // PATH step is skipped.
            bool result = GetRegistryKey(OO_REG_URE_INSTALL_KEY, OO_REG_URE_INSTALL_NAME, false, out target, out value);

            if (value != null)
            {
                // Add the suffix "bin" ...
                value = value + OO_PATH_SUFFIX;
                try
                {
                    string path = System.Environment.GetEnvironmentVariable(OO_REG_URE_ENV_VAR,
                        target == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
                    // ... and add PATH to list.
                    if (path == null || !path.Contains(value.ToString()))
                        System.Environment.SetEnvironmentVariable(OO_REG_URE_ENV_VAR, path + ";" + value.ToString(),
                        target == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
                }
                catch (System.Exception ex)
                {
                    Log.AddEntry("(14)Fel i SetEnvironmentVariables(): " + ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when the registry setup fails or no Desktop service is created; exceptions
        /// from bootstrapping propagate to the caller.
        /// </summary>
        public bool InitiateComponentLoader()
        {
            try
            {
                // To be able to access Open Office using the Uno API it is necessary to set some
                // environment variables.
                if (!this.SetEnvironmentVariables())
                    return false;

                // Get the remote office component context.
                this.localContext = uno.util.Bootstrap.bootstrap();
                // Get the office service manager.
                this.multiServiceFactory = (XMultiServiceFactory)this.localContext.getServiceManager();
                // Create a new desktop instance ...
                this.componentLoader = (XComponentLoader)this.multiServiceFactory.createInstance("com.sun.star.frame.Desktop");
                // ... giving access to its XComponentLoader interface.
                if (this.componentLoader == null)
                    return false;

                return true;                
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// From the perspective of pyxml2wd, the Writer document is a template,
        /// of which the name should be changed.
        /// </summary>
        private void SetTemplateTitle(string URL)
        {
            // Errors are swallowed, so a title that cannot be read or changed leaves the window
            // title as the office set it.
            try
            {
                string title = (string)((XPropertySet)xFrame).getPropertyValue("Title").Value;
                int index = title.IndexOf('-', 0);
                // Keeps the title from the first '-' onward, so "Untitled 1 - OpenOffice.org
                // Writer" with URL C:\x\mall.ott becomes "mall.ott - OpenOffice.org Writer". A
                // title without '-' makes Substring(-1) throw, and the title stays unchanged.
                string newTitle = title.Substring(index);
                FileInfo fi = new FileInfo(URL);
                string newName = fi.Name + " " + newTitle;
                ((XPropertySet)xFrame).setPropertyValue("Title", new uno.Any(newName));
            }
            catch { }
        }

        public bool LoadDocument(string URL, bool openTemplate)
        {
            try
            {
                // Open a new blank Writer document.
                this.xComponent = this.componentLoader.loadComponentFromURL("file:///" + URL, "_blank", 0, new PropertyValue[]{});
                this.xTextDocument = (XTextDocument)this.xComponent;

                this.xText = ((XTextDocument)this.xComponent).getText();
                // To create a text cursor, which is used to enter text into the document,
                // a XSimpleText interface is needed.
                this.xSimpleText = this.xText;
                // This body-text cursor is later moved to field anchors by
                // InsertGraphicObjectIntoField.
                this.xTextCursor = xSimpleText.createTextCursor(); 

                this.xController = this.xTextDocument.getCurrentController();
                this.xFrame = xController.getFrame();
                                
                // Used to insert an input field.
                this.xTextViewCursor = ((XTextViewCursorSupplier)xController).getViewCursor();

                if (openTemplate)
                    SetTemplateTitle(URL);

                this.xFrame.activate();
                
                return true;
            }
            catch 
            {
                throw; 
            }
        }

        // Sets the table value for Hash table based for header rows.
        private bool SetHashTableValues(XTextField xTextFld, ref Hashtable table, string[] fieldArgs, int row)
        {
            try
            {
                // Find the column number ...
                XTextRange xTextRange = xTextFld.getAnchor();
                uno.Any thisAny = ((XPropertySet)xTextRange).getPropertyValue("Cell");
                if (thisAny.Value != null)
                {
                    XCell thisCell = (XCell)thisAny.Value;
                    string cellName = (string)((XPropertySet)thisCell).getPropertyValue("CellName").Value;
                    byte rowNum = 0;
                    // Only the second character of the cell name is read as the row, so "B2" gives
                    // row 2; a failed parse leaves rowNum at 0.
                    byte.TryParse(cellName.Substring(1, 1), out rowNum);
                    // ... and check whether this of header rows.
                    if (rowNum == row)
                    {
                        // Row number is okay ...
                        int colNum = Convert.ToChar(cellName.Substring(0, 1));
                        // Get column number
                        if (colNum >= 65 && colNum <= 90)
                        {
                            table.Add(colNum - 64, Convert.ToInt32(fieldArgs[2]));
                        }
                    }
                }
            }
            catch
            { return false; }

            return true;
        }

        /// <summary>
        /// This proedure will take all fields and select those corresponding
        /// to PYXML2WDs fieldnames. These will then be added to their corresponding
        /// tables.
        /// </summary>
        public void AddFieldsToWrkTables(Hashtable headDnrs, Hashtable footDnrs, int artRowCount, Form1.artRowsType myRows)
        {
            try
            {
                // Header and footer fields are kept by Hint name; article and text fields are
                // reduced to column-to-dnr maps taken from table rows 2 and 3.
                ArrayList headFields = new ArrayList();
                ArrayList footFields = new ArrayList();
                Hashtable headRowNo1Dnrs = new Hashtable();
                Hashtable headRowNo2Dnrs = new Hashtable();
                
                // Get a named access to the document's input fields.
                xTextFields = (XTextFieldsSupplier)xComponent;
                xNamedTxtFieldMasters = xTextFields.getTextFieldMasters();

                xEnumTxtFieldsAccess = xTextFields.getTextFields();
                xEnumTxtFields = xEnumTxtFieldsAccess.createEnumeration();
                while (xEnumTxtFields.hasMoreElements())
                {
                    // Get the next input field from enumeration.
                    uno.Any thisElement = xEnumTxtFields.nextElement();
                    XTextField xTextFld = (XTextField)thisElement.Value;

                    // Only input fields are considered; fields without a readable Hint are
                    // skipped.
                    if (((XServiceInfo)xTextFld).supportsService("com.sun.star.text.textfield.Input"))
                    {
                        // The following will filter out all non PYXML2WD-defined fields.
                        string formField;
                        try
                        {
                            formField = (string)((XPropertySet)xTextFld).getPropertyValue("Hint").Value;
                        }
                        catch { continue; }

                        // Also filter out all the fields added by user in table. These are not PYXML2WD-fields.
                        if (formField.Length < 2 || formField.Substring(0, 2).ToLower() != "py")
                            continue;
                        
                        string[] fieldArgs = null;
                        if (!Form1.DocumentFieldIsValidPyramidField(ref fieldArgs, formField))
                            continue;

                        // Valid PYXML2WD field. Add them to the corresponding table. The Pyramid system will
                        // populate these with information.
                        string fieldType = fieldArgs[1];
                        // A field whose type is none of HUVUD, ARTRAD, TEXT or FOT is ignored.
                        if (fieldType == "HUVUD")
                            headFields.Add(formField);
                        else if (fieldType == "ARTRAD")
                        {
                            // Add to Head row 1 table.
                            if (!SetHashTableValues(xTextFld, ref headRowNo1Dnrs, fieldArgs, 2)) continue;
                        }
                        else if (fieldType == "TEXT")
                        {
                            // Add to Head row 2 table.
                            if (!SetHashTableValues(xTextFld, ref headRowNo2Dnrs, fieldArgs, 3)) continue;
                        }
                        else if (fieldType == "FOT")
                            footFields.Add(formField);
                    }
                    continue;
                }

                // Fill in the head and foot fields in header row with captions from PYXML2WD.
                AddFieldsToHeadAndFoot(headFields, headDnrs);
                // Fill in the head and foot fields in footer row with captions from PYXML2WD.
                AddFieldsToHeadAndFoot(footFields, footDnrs);

                // Now its time to add the Pyramid articles.
                string[] tableNames = ((XTextTablesSupplier)xComponent).getTextTables().getElementNames();
                if (tableNames.Length == 0) return;
                
                uno.Any anyTable = ((XTextTablesSupplier)xComponent).getTextTables().getByName(tableNames[0]);
                XTextTable xTextTable = (XTextTable)anyTable.Value;
                // Column count is read before rows are inserted; it bounds the column loops below.
                string[] cellNames = xTextTable.getCellNames();
                int colCount = xTextTable.getColumns().getCount();
                // Sätt in korrekt antal artikelrader i mallen ... 
                xTextTable.getRows().insertByIndex(1, artRowCount);
                // ... och ta bort artikelraden och footerraden från mallen.
                xTextTable.getRows().removeByIndex(xTextTable.getRows().getCount() - 1, 1);
                xTextTable.getRows().removeByIndex(xTextTable.getRows().getCount() - 1, 1);
                // Table row index equals the article number, because row 0 is the first row kept
                // from the template.
                for (int row = 1; row <= artRowCount; row++)
                    try
                    {
                        Form1.artRowType thisArtRow = (Form1.artRowType)myRows.artRows[row];    // row is a 1-index as count starts at row == 1.
                        for (int col = 1; col <= colCount; col++)
                            try
                            {
                                // A column without an article field has no key; the null cast
                                // throws, the exception is caught and the cell stays empty.
                                int dnrKey = (int)headRowNo1Dnrs[col];
                                Form1.dnrType thisDnr = (Form1.dnrType)thisArtRow.dnrs[dnrKey];
                                // getCellByPosition is zero-based in columns, so col 1 is column
                                // 0.
                                XCell xCell = ((XCellRange)xTextTable).getCellByPosition(col - 1, row);
                                if (Form1.isImage(thisDnr.value))
                                    InsertGraphicObjectIntoCell(xCell, thisDnr.value);
                                else
                                    ((XTextRange)xCell).setString(thisDnr.value);
                            }
                            catch { continue; }
                    }
                    catch { continue; }

                // Now time for text entries.
                for (int row = 1; row <= artRowCount; row++)
                    try
                    {
                        Form1.textRowType thisTextRow = (Form1.textRowType)myRows.textRows[row];    // row is a 1-index as count starts at row == 1.
                        for (int col = 1; col <= colCount; col++)
                            try
                            {
                                int dnrKey = (int)headRowNo2Dnrs[col];
                                Form1.dnrType thisDnr = (Form1.dnrType)thisTextRow.dnrs[dnrKey];
                                XCell xCell = ((XCellRange)xTextTable).getCellByPosition(col - 1, row);
                                ((XTextRange)xCell).setString(thisDnr.value);
                            }
                            catch { continue; }
                    }
                    catch { continue; }
            }
            catch
            {
                throw;
            }
        }

        // Takes the PYXML2WD-defined field and look it up in the Pyramid Xml.
        private void AddFieldsToHeadAndFoot(ArrayList formFieldNames, Hashtable dnrs)
        {
            for (int i = 0; i < formFieldNames.Count; i++)
            {
                try
                {
                    string name = (string)formFieldNames[i];
                    // Field looks like "PyName_H_01".
                    string[] nameArr = name.Split(new char[] { '_' });
                    // Get dnr and look it up in the Document.dnrs hash table ...
                    int dnr = System.Convert.ToInt32(nameArr[2]);
                    Form1.dnrType thisDnr = (Form1.dnrType)dnrs[dnr];
                    // ... and get the text value ...
                    string val = thisDnr.value;
                    // ... and add it to the head or foot part of the work table.
                    xEnumTxtFields = xEnumTxtFieldsAccess.createEnumeration();
                    while (xEnumTxtFields.hasMoreElements())
                    {
                        // Get the next input field from enumeration.
                        uno.Any thisElement;
                        XTextField xTextFld;
                        string hintName;

                        thisElement = xEnumTxtFields.nextElement();
                        xTextFld = (XTextField)thisElement.Value;
                        try
                        {
                            hintName = (string)((XPropertySet)xTextFld).getPropertyValue("Hint").Value;
                        }
                        catch { continue; }

                        if (hintName == name)
                        {
                            XTextRange xTextRange = xTextFld.getAnchor();
                            if (Form1.isImage(thisDnr.value))
                            {
                                InsertGraphicObjectIntoField(xTextRange, thisDnr.value);
                                // After an image is placed, the field's own text is cleared; this
                                // also happens when the image file is missing and nothing was
                                // inserted.
                                xTextRange.setString("");
                            }
                            else
                            {
                                xTextRange.setString(val);
                            }
                            break;
                        }
                    }
                }
                catch { continue; }
            }
        }

        // Creates a graphic object holding the image.
        private XTextContent GetGraphicObject(string imagePath)
        {
            Object graphicObject = ((XMultiServiceFactory)xComponent).createInstance("com.sun.star.text.GraphicObject");
            XTextContent xImage = (XTextContent)graphicObject;
            XPropertySet xPropSetImage = (XPropertySet)xImage;
            // The graphic is AsCharacter bound.
            xPropSetImage.setPropertyValue("AnchorType",
                new uno.Any(typeof(TextContentAnchorType), TextContentAnchorType.AS_CHARACTER));
            // Load the bitmap image ...
            string internalURL = LoadGraphicIntoDocument("file:///" + imagePath, new FileInfo(imagePath).Name);
            // Set the graphic URL for the graphic.
            xPropSetImage.setPropertyValue("GraphicURL", new uno.Any(internalURL));
            // Image size.
            Image img = Image.FromFile(imagePath);
            // UNO sizes are in hundredths of a millimetre. For example, a factor of 0.25 mm per
            // pixel gives 25 per pixel, so a 40-pixel dimension becomes 1000, that is 10 mm.
            int nHeight = System.Convert.ToInt32(System.Math.Round(img.Height * mmPerPixelYt100, MidpointRounding.AwayFromZero));
            int nWidth = System.Convert.ToInt32(System.Math.Round(img.Width * mmPerPixelXt100, MidpointRounding.AwayFromZero));
            unoidl.com.sun.star.awt.Size size = new unoidl.com.sun.star.awt.Size(nWidth, nHeight);
            xPropSetImage.setPropertyValue("Size", new uno.Any(typeof(unoidl.com.sun.star.awt.Size), size));
            return xImage;
        }
        
        // Inserts the requested image into the selected cell.
        private void InsertGraphicObjectIntoCell(XCell cell, string fileName)
        {
            string imagePath = _PC1.gsBmpPath + fileName;
            if (File.Exists(imagePath))
            {
                // Create an XText interface representing the cell ...
                XText modCell = (XText)cell;
                // ... and xTextCursor for document ...
                XTextCursor xModCursor = modCell.createTextCursor();
                // ... and the XTextContent and get the graphic ... 
                XTextContent xImage = GetGraphicObject(imagePath);
                // ... and insert the picture before active text cursor position.
                modCell.insertTextContent(xModCursor, xImage, false);
            }
        }

        /// <summary>
        /// Moves the shared body cursor to the field's position and inserts the image there through
        /// the document body text.
        /// </summary>
        private void InsertGraphicObjectIntoField(XTextRange textRange, string fileName)
        {
            string imagePath = _PC1.gsBmpPath + fileName;
            if (File.Exists(imagePath))
            {
                // xTextCursor is global.
                this.xTextCursor.gotoRange(textRange, false);
                // ... and get the graphic ... 
                XTextContent xImage = GetGraphicObject(imagePath);
                // ... and insert the picture before active text cursor position.
                xText.insertTextContent(xTextCursor, xImage, false);
            }
        }

        /// <summary>
        /// Registers the external file in the document's bitmap table under the first free name,
        /// for example "logo.png__0" and then "logo.png__1", and returns the internal URL the table
        /// assigns. The loop ends at the first unused suffix.
        /// </summary>
        private string LoadGraphicIntoDocument(string externalUrl, string fileName)
        {
            int i = -1;
            
            if (xNameContainer == null)
                xNameContainer = (XNameContainer)((XMultiServiceFactory)this.xComponent).createInstance("com.sun.star.drawing.BitmapTable");
            while (true)
            {
                i++;
                string name = fileName + "__" + i.ToString();
                if (!xNameContainer.hasByName(name))
                {
                    // create a new entry
                    xNameContainer.insertByName(name, new uno.Any(externalUrl));
                    return xNameContainer.getByName(name).Value.ToString();
                }
            }
        }
        
        // Checks whether the input string exists as a Hint in the document text.        
        public bool FormNameExists(string name)
        {
            XEnumeration mXPaEnumeration = ((XTextFieldsSupplier)xComponent).getTextFields().createEnumeration();
            while (mXPaEnumeration.hasMoreElements())
            {
                XTextField thisField = (XTextField)mXPaEnumeration.nextElement().Value;
                string hint;
                try
                {
                    hint = (string)((XPropertySet)thisField).getPropertyValue("Hint").Value;
                }
                catch { continue; }
                // Check if the name already exists. Note that this property may exist both in the head section and the foot section.
                if (hint == name) 
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts an input text filed right in the current cursor position.
        /// </summary>
        /// <param name="name">Hint property of the field.</param>
        public void AddInputFieldToDocument(string name)
        {
            try
            {
                // Insert a new input field.
                Object newInputField = ((XMultiServiceFactory)xComponent).createInstance("com.sun.star.text.textfield.Input");
                XTextField xInputField = (XTextField)newInputField;
                // Get access to the new input field properties.
                XPropertySet xPropSetInputField = (XPropertySet)xInputField;
                // The input field starts with a blank content.
                xPropSetInputField.setPropertyValue("Content", new uno.Any(" "));
                // Use the name as input field's Hint property.
                xPropSetInputField.setPropertyValue("Hint", new uno.Any(name));
                // Insert field on position

                XTextRange textRange = xTextViewCursor.getStart();
                uno.Any thisAny = ((XPropertySet)xTextViewCursor).getPropertyValue("Cell");
                if (thisAny.Value != null)
                {
                    XCell thisCell = (XCell)thisAny.Value;
                    string cellName = (string)((XPropertySet)thisCell).getPropertyValue("CellName").Value;
                    ((XText)thisCell).insertTextContent(textRange, (XTextContent)newInputField, false);
                }
                else
                {
                    xTextDocument.getText().insertTextContent(textRange, (XTextContent)newInputField, false);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the new document. 
        /// </summary>
        public void SaveDocument(string docFileName)
        {
            try
            {
                unoidl.com.sun.star.beans.PropertyValue[] args;

                FileInfo fi = new FileInfo(docFileName);
                bool saveAsWord = false;
                // The extension check ignores case, so "Brev.DOC" is also saved with the Word 97
                // filter; any other extension uses no filter and keeps the document's own format.
                if (fi.Extension.ToLower() == ".doc")
                    saveAsWord = true;

                if (((XServiceInfo)xComponent).supportsService("com.sun.star.text.TextDocument"))
                {
                    // Backslashes become forward slashes to form a valid file URL, and Overwrite
                    // replaces an existing file without asking.
                    docFileName = docFileName.Replace("\\", "/");
                    int argsLength = saveAsWord ? 2 : 1;
                    args = new PropertyValue[argsLength];
                    bool ow = true;
                    args[0] = new PropertyValue();
                    args[0].Name = "Overwrite";
                    args[0].Value = new uno.Any(ow);
                    if (saveAsWord)
                    {
                        string filterName = "MS Word 97";
                        args[1] = new PropertyValue();
                        args[1].Name = "FilterName";
                        args[1].Value = new uno.Any(filterName);
                    }
                    ((XStorable)xComponent).storeAsURL("file:///" + docFileName, args);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the name, type and attributes of every property of a UNO object to the debug
        /// output.
        /// </summary>
        private void DumpProperties(object obj)
        {
            XPropertySetInfo psi = ((XPropertySet)obj).getPropertySetInfo();
            Property[] P = psi.getProperties();
            string ts;
            for (int i = 0; i < P.Length; i++)
            {
                ts = P[i].Name + " Type: " + P[i].Type + " Attr: " + P[i].Attributes;
                Debug.WriteLine(ts);
            }
        }

        /// <summary>
        /// Pixel-to-millimetre factors from Program, times 100 to match UNO's
        /// hundredths-of-a-millimetre units; they are read once when this type is initialized.
        /// </summary>
        private static double mmPerPixelXt100 = Program.mmPerPixelX * 100d;
        private static double mmPerPixelYt100 = Program.mmPerPixelY * 100d;
    }
}
