/*
 * Creates a Word, Excel or OpenOffice document for a path passed on the command line and fills its
 * input fields from a data text file. Main reads the arguments into static fields and picks a back
 * end: OpenOffice when the fourth argument asks for it, otherwise MsExcel or MsWord depending on
 * the extension. PyWordTxt reads the data file into header, number, description and value records
 * that the back ends match against document fields. MsOffice holds the settings and late-bound
 * helpers the Microsoft back ends share. Any exception that reaches Main is shown in ExceptionBox.
 */
using System;
using System.Collections.Generic;
using System.Reflection; 
using System.Runtime.Remoting;
using System.Windows.Forms;

using System.Text;
using System.IO;  

namespace PyActivityDoc
{
  static class Program
  {
    internal const string PBS = "Pyramid";
    internal const string OPEN_FILE_DIALOG_TITLE = "Öppna mall";

    /// <summary>
    /// Static, so the document classes can read the dialog title through CommonDlgTitle; routine
    /// stays empty unless a third argument is given.
    /// </summary>
    static string saveFileUrl, routine;
    static bool showTemplates, runOOo;

    const string RUN_OOO = "O";     //the fourth arg, whether to use OOo
    const string RUN_TEMPLATE = "1";   //the second arg, whether to use templates
    
    internal static string CommonDlgTitle
    {
      get { return routine;  }
    }

    [STAThread]
    static void Main(string[] args)
    {
      try
      {
        // program paramaters
        saveFileUrl = "";
        routine = "";
        showTemplates = false;
        runOOo = false;

        // No arguments or "-h" in any case shows the parameter help and ends the program. The
        // arguments received are echoed one per line so the caller can see what was passed.
        if (args.Length < 1 || (args.Length > 0 && args[0].ToLower() == "-h"))
        {
          System.Collections.IEnumerator ie = args.GetEnumerator();
          string allParams = "";
          int ct = 1;
          while (ie.MoveNext())
          {
            allParams += (ct == 1 ? ie.Current : "\n" + ie.Current);
            ++ct;
          }
          MessageBox.Show("Programmet accepterar följande input-parametrar:\n" +
            "1. Namn och sökväg på dokument som skall auto-sparas.  (obl)\n" +
            "2. Öppna mall '1'=ja '0'=nej.  (ej obl)\n" +
            "3. Rubrik för mall-dialogen, tex '612 - Aktiviteter'  (ej obl).\n" +
            "4. Använd OpenOffice 'O'=ja  (ej obl).\n" +
            "\nInput-sträng är:\n" + allParams, Program.PBS,
            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          return;
        }
            
        // interpret program paramaters
        if (args.Length >= 1)
          saveFileUrl = args[0];
        // Only an exact "1" turns on the template dialog; any other value leaves it off.
        if (args.Length >= 2)       
          showTemplates = (args[1] == RUN_TEMPLATE);
        // Example: "612 - Aktiviteter" gives the dialog title "Öppna mall 612 - Aktiviteter".
        if (args.Length >= 3)
         routine = OPEN_FILE_DIALOG_TITLE + " " + args[2];
        // The OpenOffice flag is read only when exactly four arguments are given, and "o" counts
        // as well as "O".
        if (args.Length == 4)
          runOOo = (args[3].ToUpper() == RUN_OOO);

        // The OpenOffice flag wins over the extension. Otherwise the test is a case-insensitive
        // substring check, so "rapport.xlsx" also goes to Excel and every other path goes to Word.
        if (runOOo)
        {
          OpenOffice of = new OpenOffice();
          of.InitiateComponentLoader();
          of.CreateDoc(saveFileUrl, showTemplates);
        }
        else if (saveFileUrl.ToUpper().Contains(".XLS"))
        {
          MsExcel me = new MsExcel(saveFileUrl, showTemplates);
          me.CreateSheet();
        }
        else
        {
          MsWord mw = new MsWord(saveFileUrl, showTemplates);
          mw.CreateDoc();
        }
      
      }
      catch(Exception e)
      {
        // A failure in any back end ends here, so the program always exits after showing the
        // dialog.
        ExceptionBox.Show(e, "Fel i OpenOffice/Ms Office(000).");
      }
    }
  }


  /// <summary>
  /// Reads the data file whose records fill the document's input fields. ReadPyWordTxt must run
  /// before GetAllFields returns anything.
  /// </summary>
  internal class PyWordTxt
  {
    const string FILE_PYWORD = "pyword.txt";

    internal struct TableValues
    {
      internal string header;
      internal string datanr;
      internal string descr;
      internal string value;
    }

    List<TableValues> List_TableValues = null;
    /// <summary>
    /// Static, so the catch block can still name the file in its message.
    /// </summary>
    static string pyWordFile = "";

    internal PyWordTxt()
    {
      List_TableValues = new List<TableValues>();
    }

    private void ShowMessageBoxInfo(string msg)
    {
      System.Windows.Forms.MessageBox.Show(msg, Program.PBS,
        System.Windows.Forms.MessageBoxButtons.OK,
        System.Windows.Forms.MessageBoxIcon.Information);
    }

    internal bool ReadPyWordTxt()
    {
      try
      {
        // The data file always lives in the Windows directory and has a fixed name.
        pyWordFile = Environment.GetEnvironmentVariable("WinDir") + "\\" + FILE_PYWORD;
        if (!File.Exists(pyWordFile))
        {
          ShowMessageBoxInfo("Kan inte infoga fält. Nödvändig fil '" + pyWordFile + "' saknas.");
          return false;
        }
        using (StreamReader sr = new StreamReader(pyWordFile, System.Text.Encoding.Default))
        {
          string line = "";
          string header_occ = "";
          char[] delimiters = new char[] { ';' };
          int linectr = 0;
          while ((line = sr.ReadLine()) != null)
          {
            ++linectr;
            // The first line is a file header and is skipped whatever it holds.
            if (linectr == 1)   // skit i file hdr 
              continue;
            if (line.Length == 0)
              continue;

            // A line starting with an ASCII capital A-Z opens a new section whose full text
            // becomes the header of every following record. A line starting with any other letter,
            // such as Å, is neither header nor record and is ignored.
            int i = Convert.ToChar(line.Substring(0, 1));
            if (i >= 65 && i <= 90) // The first letter is capital i.e. a Header
            {
              header_occ = line;
              continue;
            }

            // Record lines start with '#' and are kept only after a header has been seen. Example:
            // "#12;Kund;ABC" becomes datanr "#12", descr "Kund", value "ABC".
            if (line.Substring(0, 1) == "#" && header_occ != "")
            {
              TableValues tableValues = new TableValues();
              // A record with fewer than three fields throws here. The catch below then shows the
              // error and returns false, keeping the records read so far.
              string[] fields = line.Split(delimiters);
              tableValues.header = header_occ;
              tableValues.datanr = fields[0];
              tableValues.descr = fields[1];
              tableValues.value = fields[2];
              List_TableValues.Add(tableValues);
            }
          }
        }
      }
      catch (Exception e)
      {
        ExceptionBox.Show(e, "Fel vid läsning av " + pyWordFile + "(004).");
        return false;
      }
      return true;
    }

    internal List<TableValues> GetAllFields()
    {
      return List_TableValues;
    }
  }


  /// <summary>
  /// Base for the Microsoft back ends. The COM application is held as object and called through
  /// reflection, so no Office interop types are needed at compile time.
  /// </summary>
  class MsOffice
  {
    protected internal string _saveFile;
    protected internal bool _template;
    protected internal object officeApplication;
    protected internal Type type;
    /// <summary>
    /// Passed where a late-bound Office call should use its default for an optional parameter.
    /// </summary>
    protected internal object oMissing = System.Reflection.Missing.Value;

    /// <summary>
    /// Shows a standard open dialog titled with Program.CommonDlgTitle. It returns false with an
    /// empty result on cancel. An empty filter leaves the dialog unfiltered.
    /// </summary>
    protected internal bool CommonDialogOpen(string filter, out string result)
    {
      result = "";
      OpenFileDialog ofd = new OpenFileDialog();
      if (filter != "")
        ofd.Filter = filter; 
      ofd.Title = Program.CommonDlgTitle;

      if (ofd.ShowDialog() != DialogResult.OK)
        return false;

      result = ofd.FileName;
      return true;
    }
    
    /// <summary>
    /// The SaveAs arguments are passed positionally as saveProps, so their order must match the COM
    /// method's parameter list.
    /// </summary>
    protected internal void SaveAs(object obj, object[] saveProps)
    {
      obj.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, obj, saveProps);
    }

    protected internal void AppQuit()
    {
      officeApplication.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, officeApplication, null);
    }

    /// <summary>
    /// Mono has no COM registry and throws here: then, as VB's CreateObject does on Mono, the class
    /// marked with this ProgId is taken from the assemblies in the program's folder.
    /// </summary>
    protected internal static Type TypeFromProgID(string progId)
    {
      try { return Type.GetTypeFromProgID(progId, true); }
      catch (NotImplementedException)
      {
        foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
          try
          {
            foreach (Type t in Assembly.LoadFrom(dll).GetExportedTypes())
              foreach (System.Runtime.InteropServices.ProgIdAttribute a in t.GetCustomAttributes(typeof(System.Runtime.InteropServices.ProgIdAttribute), false))
                if (a.Value == progId)
                  return t;
          }
          catch (Exception) { }
        throw;
      }
    }
  }
}
