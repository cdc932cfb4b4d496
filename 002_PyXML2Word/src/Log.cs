/*
 * Appends timestamped lines to pyxml2wd.log in the application folder when logging is enabled, and
 * ignores any write failure.
 */
using System;
using System.IO;

namespace PyXML2Word
{
    public class Log
    {
        public static void AddEntry(string msg)
        {
            if (!Program.doLog)
                return;
            try
            {
                StreamWriter w = File.AppendText(Program.appPath + "pyxml2wd.log");
                w.WriteLine(DateTime.Now + " " + msg);
                w.Close();
            }
            catch { }
        }
    }
}
