/*
 * Stands in for the office's file dialogs: the UNO service com.sun.star.ui.dialogs.OfficeFilePicker
 * and Word's File New dialog (Word.cs) show a WinForms OpenFileDialog.
 * Without a human: when the environment variable OFFICE_PICK_FILE is set, no dialog is shown and
 * the file it names is picked, as if the user had chosen it and pressed OK.
 * Like the office's, the dialog opens in the user's home folder when it is given no folder that exists
 * (Mono's dialog would go to its last folder, and to a missing Desktop when that is gone).
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using unoidl.com.sun.star.ui.dialogs;

namespace OfficeStandIn
{
    static partial class FilePicker
    {
        /// <summary>The picked file's path, or null when the user cancels.</summary>
        internal static string Pick(string title, string directory, string filter, int filterIndex)
        {
            string answer = System.Environment.GetEnvironmentVariable("OFFICE_PICK_FILE");
            if (answer != null)
                return answer;
            if (!Directory.Exists(directory))
                directory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            using (OpenFileDialog dialog = new OpenFileDialog { Title = title, InitialDirectory = directory, Filter = filter, FilterIndex = filterIndex })
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }
    }

    partial class OfficeFilePicker : XFilePicker, XFilterManager
    {
        readonly List<string> filters = new List<string>();
        string title = "", directory = "", current = "";
        string[] files = new string[0];

        public void appendFilter(string name, string pattern) { filters.Add(name + "|" + pattern); }
        public void setCurrentFilter(string name) { current = name; }
        public void setDisplayDirectory(string url) { directory = Office.PathOfUrl(url); }
        public void setMultiSelectionMode(bool multi) { }
        public void setTitle(string text) { title = text; }
        public string[] getFiles() { return files; }

        /// <summary>1 when a file was picked (getFiles gives its URL), 0 on cancel.</summary>
        public short execute()
        {
            string file = FilePicker.Pick(title, directory, string.Join("|", filters), filters.FindIndex(f => f.StartsWith(current + "|")) + 1);
            files = file == null ? new string[0] : new[] { Office.UrlOfPath(file) };
            return (short)(file == null ? 0 : 1);
        }
    }
}
