/*
 * Creates an OpenOffice document, either blank or from a template, fills its input fields and
 * stores it under the requested name and format. InitiateComponentLoader must run first. It writes
 * the UNO_PATH and PATH variables from the registry entries of the installation, bootstraps UNO
 * and keeps the context, service manager and component loader in fields. CreateDoc then uses these
 * to ask for a template through the office's own file picker or to pick a blank factory URL. It
 * loads the document, fills Input fields from PyWordTxt for text documents, and hands the loaded
 * component to SaveDocument.
 */
using System;
using System.IO;
using System.Windows.Forms;

using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.bridge;
using unoidl.com.sun.star.uno;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.ui;
using unoidl.com.sun.star.ui.dialogs;
using unoidl.com.sun.star.util;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.script;
using unoidl.com.sun.star.text;
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.awt;
using unoidl.com.sun.star.awt.tree;

using uno;
using uno.util;    // <= This allows the XComponentContext interface to be converted to an IPropertySet

using Microsoft.Win32;
using System.Globalization;
using System.Collections.Generic;  

namespace PyActivityDoc
{
  internal sealed class OpenOffice
  {
    #region Declaration

    const string HKLM = "HKLM";
    const string HKCU = "HKCU";
    const string OO_PATH_SUFFIX = "bin";        // file path prefix for registry entries
    const string OO_REG_UNO_INSTALL_KEY = @"Software\OpenOffice.org\UNO\InstallPath";     // registry file subkey
    const string OO_REG_UNO_INSTALL_NAME = "OpenOffice.org 3.";       // installation value containing
    const string OO_REG_UNO_ENV_VAR = "UNO_PATH";         // env var for uno lib lookup
    const string OO_REG_URE_INSTALL_KEY = @"Software\OpenOffice.org\Layers\URE\1";
    const string OO_REG_URE_INSTALL_NAME = "UREINSTALLLOCATION";      // value containing installation key
    const string OO_REG_URE_ENV_VAR = "PATH";           // env var for ure bin lookup

    const string FILE_WRITER = @"private:factory/swriter";
    const string FILE_CALC = @"private:factory/scalc";

    XComponentContext localContext;
    XMultiServiceFactory multiServiceFactory;
    XMultiComponentFactory xLocalServiceManager;
    XComponentLoader xComponentLoader;
    XComponent xComponent;
    XTextDocument xTextDocument;
    XController xController;
    XFrame xFrame;
    XTextViewCursor xTextViewCursor;
    
    #endregion

    #region Start_St

    /// <summary>
    /// Holds the number being looked for, because the Predicate given to List.Find takes only the
    /// element.
    /// </summary>
    private string searchVal = "";
    public OpenOffice()
    {
    }

    /// <summary>
    /// Looks in HKCU first and falls back to HKLM only when the key is missing there, reporting the
    /// hive it used in target. With contains set, the first value name containing name wins.
    /// Otherwise the exact name is read, and true comes back even if that value is absent, leaving
    /// value null.
    /// </summary>
    private bool GetRegistryKey(string key, string name, bool contains, out string target, out object value)
    // return sought value from given registry key path
    {
      target = "";
      value = null;
      string hive;
      try
      {
        // First check CurrentUser (HKCU)
        hive = HKCU;
        RegistryKey oOKey = Registry.CurrentUser.OpenSubKey(key);
        // or LocalMachine (HKLM)
        if (oOKey == null)
        {
          oOKey = Registry.LocalMachine.OpenSubKey(key);
          hive = HKLM;
        }

        if (oOKey != null)
        {
          if (contains)       // contains, search all names
          {
            string[] names = oOKey.GetValueNames();
            foreach (string s in names)
            {
              if (s.Contains(name))
              {
                value = oOKey.GetValue(s);
                target = hive;
                return true;
              }
            }
          }
          else   // !contains - exact name given
          {
            value = oOKey.GetValue(name);
            target = hive;
            return true;
          }
        }
      }
      catch
      {
        return true;
      }
      return false;
    }

    private void SetEnvironmentVariables()
    {
      // env next...............................................
      object targetValue = null;
      string targetHive = "";
      // The UNO key is required; when neither hive has it, the document cannot be created. The
      // variable is written at user or machine level to match the hive where the key was found.
      if (!GetRegistryKey(OO_REG_UNO_INSTALL_KEY, OO_REG_UNO_INSTALL_NAME, true, out targetHive, out targetValue))
        throw new System.Exception("Saknar installation för OpenOffice ver 3.0 eller senare");
        
      if (targetValue != null)
      {
        try
        {
          // The bootstrap reads the variable from this process.
          Environment.SetEnvironmentVariable(OO_REG_UNO_ENV_VAR, targetValue.ToString());
          string val = Environment.GetEnvironmentVariable(OO_REG_UNO_ENV_VAR,
            targetHive == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
          // Written only when the current value does not already contain the install path, so
          // repeated runs leave it alone.
          if (val == null || !val.Contains(targetValue.ToString()))
          {
            Environment.SetEnvironmentVariable(OO_REG_UNO_ENV_VAR, targetValue.ToString(),
              targetHive == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
          }
        }
        catch
        {
          throw;
        }
      }

      targetValue = null;
      targetHive = "";
      // The URE entry is optional; when it is missing, PATH is left untouched.
      bool foundUre = GetRegistryKey(OO_REG_URE_INSTALL_KEY, OO_REG_URE_INSTALL_NAME, false, out targetHive, out targetValue);
        
      if (targetValue != null)
      {
        // Plain concatenation, so the registry value must already end with a separator for "bin"
        // to form a directory.
        targetValue = targetValue + OO_PATH_SUFFIX;
        try
        {
          string val = Environment.GetEnvironmentVariable(OO_REG_URE_ENV_VAR,
            targetHive == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
          if (val == null || !val.Contains(targetValue.ToString()))
          {
            // Appends rather than replaces. When PATH was unset, val is null and the result starts
            // with ";".
            Environment.SetEnvironmentVariable(OO_REG_URE_ENV_VAR, val + ";" + targetValue.ToString(),
              targetHive == HKCU ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine);
          }
        }
        catch
        {
          throw;
        }
      }
    }
    
    /// <summary>
    /// Must be called before CreateDoc, which uses the loader, context and service manager stored
    /// here.
    /// </summary>
    internal bool InitiateComponentLoader()
    {
      try
      {
        SetEnvironmentVariables();
        // Bootstrap connects to an office process, starting one if needed, and gives the component
        // context everything else is created from.
        localContext = Bootstrap.bootstrap();
        xLocalServiceManager = localContext.getServiceManager();
        multiServiceFactory = (XMultiServiceFactory)localContext.getServiceManager();
        // The Desktop service is what loads documents from URLs.
        xComponentLoader = (XComponentLoader)multiServiceFactory.createInstance("com.sun.star.frame.Desktop");
        if (xComponentLoader == null)
          return false;
        return true;
      }
      catch
      {
        throw;
      }
    }


    #endregion


    private void GetFileFromFilePicker(out string selUrl, bool isCalcOrExcel)
    {
      selUrl = "";
      // The picker opens in the user's writable template directory taken from the office path
      // settings.
      object oPathSettings = xLocalServiceManager.createInstanceWithContext("com.sun.star.util.PathSettings", localContext);
      XPropertySet xPropertySet = (XPropertySet)oPathSettings;
      string templatesPath = xPropertySet.getPropertyValue("Template_writable").Value.ToString();

      XFilePicker filePicker = (XFilePicker)xLocalServiceManager.createInstanceWithContext("com.sun.star.ui.dialogs.OfficeFilePicker", localContext);
      //Add some filters
      XFilterManager filterManager = (XFilterManager)filePicker;
      filterManager.appendFilter("All files", "*.*");
      if (isCalcOrExcel)
      {
        filterManager.appendFilter("Microsoft Excel 97/2000/XP Template", "*.xlt");
        filterManager.appendFilter("ODF Spreadsheet Template", "*.ots");
      }
      else
      {
        filterManager.appendFilter("Microsoft Word 97/2000/XP Template", "*.dot");
        filterManager.appendFilter("ODF Text Document Template", "*.ott");
      }

      // "All files" stays selected, so the template filters are only offered, not applied.
      filterManager.setCurrentFilter("All files");

      filePicker.setDisplayDirectory(templatesPath);
      filePicker.setMultiSelectionMode(false);
      ((XExecutableDialog)filePicker).setTitle(Program.CommonDlgTitle);

      //Show the filepicker
      XExecutableDialog dialogOpenFile = (XExecutableDialog)filePicker;
      short retval = dialogOpenFile.execute();
      // An execute result of 1 means the user confirmed. On cancel selUrl stays "", which
      // CreateDoc treats as "stop".
      if (retval == 1)
        selUrl = filePicker.getFiles()[0];
    }

    #region Utility routines for OOo creation


    /// <summary>
    /// Expects an upper-cased extension. Anything containing ".XLS", so also ".XLSX", or exactly
    /// ".ODS" is a spreadsheet; everything else is a text document.
    /// </summary>
    private bool IsCalcDoc(string sExt)
    {
      if (!sExt.Contains(".XLS") && sExt != ".ODS")
        return false;
      return true;
    }

    /// <summary>
    /// Maps an extension to the export filter used by storeAsURL. Unknown extensions give "", so
    /// the document is stored with an empty FilterName.
    /// </summary>
    private string GetFileFilter(string sExtension)
    {
      string fileExt = "";
      fileExt = sExtension.ToUpper();
      switch (fileExt)
      {
        case ".DOC": return "MS Word 97";
        case ".DOCX": return "MS Word 97";
        case ".XLS": return "MS Excel 97";
        case ".XLSX": return "MS Excel 97";
        case ".ODT": return "writer8";
        case ".ODS": return "calc8";
        default:
          return "";
      }
    }

    #endregion

    //delegate
    private bool GetField(PyWordTxt.TableValues tv)
    {
      return tv.datanr.ToUpper() == searchVal.ToUpper();
    }

    private void FillTextFields()
    {
      // Assumes a text document; CreateDoc calls this only when the target is not a spreadsheet.
      xTextDocument = (XTextDocument)xComponent;

      // read from pyword.txt file
      PyWordTxt pywordtxt = new PyWordTxt();
      // A missing or unreadable data file has already shown its own message here and leaves the
      // list empty, so the method returns without touching the document.
      pywordtxt.ReadPyWordTxt();

      List<PyWordTxt.TableValues> ptv = pywordtxt.GetAllFields();
      if (ptv == null || ptv.Count == 0)
        return;  
  
      // fill in the variables in the actual OOo text with data from pyword.txt
    
      // get a textFieldsSupplier for the document
      XTextFieldsSupplier xTextFieldsSupplier = (XTextFieldsSupplier)xComponent;

      // then the TextFields collection
      XEnumerationAccess xEnumerationAccess = xTextFieldsSupplier.getTextFields();

      // and from that, an enumeration of all the fields in the document
      XEnumeration xEnumeration = xEnumerationAccess.createEnumeration();

      // loop through the enumeration, accessing the fields
      while (xEnumeration.hasMoreElements())
      {
        Any any = xEnumeration.nextElement();
        XTextField xTextField = (XTextField)any.Value;
        // test whether the services we want are supported
        if (((XServiceInfo)xTextField).supportsService("com.sun.star.text.textfield.Input"))
        {
          string hint;
          try
          {
            hint = (string)((XPropertySet)xTextField).getPropertyValue("Hint").Value;
          }
          catch
          {
            continue;
          }
          // Only Input fields whose hint starts with "D" or "d" are filled; fields without a
          // readable Hint are skipped.
          if (string.IsNullOrEmpty(hint) || hint.Substring(0, 1).ToUpper() != "D")
            continue;

          // Every "D" in the upper-cased hint becomes "#", so hint "d12" searches for "#12", the
          // datanr form used in the data file.
          searchVal = hint.ToUpper().Replace("D","#");
          PyWordTxt.TableValues tbv = ptv.Find(GetField);
          // List.Find returns a default struct when nothing matches, and only then is datanr null.
          if (tbv.datanr == null) 
            continue; //match not found
          // get the range of the text field
          XTextRange xRange = ((XTextContent)xTextField).getAnchor();
       
          // set the range text to the value read from pyword.txt
          xRange.setString(tbv.value); 
        }
        else if (((XServiceInfo)xTextField).supportsService("com.sun.star.text.textfield.User"))
        {
          // do nothing
        }
      }
    }

    internal void CreateDoc(string saveFile, bool template)
    {
      try
      {
        string docFileName, fileExt;
        FileInfo fi = new FileInfo(saveFile);
        fileExt = fi.Extension.ToUpper();

        bool bItIsCalcDoc = IsCalcDoc(fileExt);

        // With a template, the picked URL is loaded; without one, the private factory URL opens a
        // new blank Writer or Calc document chosen by the target extension.
        if (template)
        {
          GetFileFromFilePicker(out docFileName, bItIsCalcDoc);
          if (docFileName == "")
            return; 
          string fname = docFileName.Replace("file:///", "");
          fname = fname.Replace("/", "\\");
          FileInfo wfi = new FileInfo(fname);
          if (wfi.Extension == "")   
            return;
        }
        else
          docFileName = bItIsCalcDoc ? FILE_CALC : FILE_WRITER;
 
        // "_blank" opens the document in a new frame, and the empty array means no load options.
        xComponent = xComponentLoader.loadComponentFromURL(docFileName, "_blank", 0,
                    new unoidl.com.sun.star.beans.PropertyValue[] { }); // empty args
       
        if (!bItIsCalcDoc)
        {
          FillTextFields();
        }

        SaveDocument(saveFile);
      }
      catch (unoidl.com.sun.star.uno.Exception e)
      {
        ExceptionBox.Show(e, "Fel i CreateDoc (004).");
      }
      catch (System.Exception es)
      {
        ExceptionBox.Show(es, "Fel i CreateDoc (005).");
      }
    }

    internal void SaveDocument(string docFileName)
    {
      try
      {
        if (docFileName.EndsWith("X", true, CultureInfo.CurrentCulture))
          docFileName = docFileName.Substring(0, docFileName.Length - 1);
       
        FileInfo sourceFile = new FileInfo(docFileName);

        string fileExt = sourceFile.Extension.ToUpper();
        string fileFilter = GetFileFilter(fileExt);

        // storeAsURL needs a file URL, so backslashes become slashes and the scheme is added when
        // missing.
        docFileName = docFileName.Replace(@"\", "/");
        if (docFileName.Substring(0, 8) != "file:///")
           docFileName = "file:///" + docFileName;

        // Configure the output parameters
        PropertyValue[] saveProps = new PropertyValue[2];
        // Overwrite replaces an existing file at the target instead of failing.
        Boolean oValue = true;
        saveProps[0] = new PropertyValue();
        saveProps[0].Name = "Overwrite";
        saveProps[0].Value = new Any(oValue);
        saveProps[1] = new PropertyValue();
        saveProps[1].Name = "FilterName";
        saveProps[1].Value = new Any(fileFilter);

        ((XStorable)xComponent).storeAsURL(docFileName, saveProps);
      }
      catch
      {
        throw;
      }
    } //SaveDocument 
  }
}
