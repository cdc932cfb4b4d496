/*
 * Entry point that collects the command-line arguments and shows a usage box, then exits, when
 * none are given or any is -h. Otherwise it measures the screen resolution into millimetres per
 * pixel and runs Form1 with the raw arguments. Its static fields hold state shared with the rest
 * of the program.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

namespace PyXML2Word
{
    static class Program
    {
        /// <summary>
        /// Shared across the program; null until assigned.
        /// </summary>
        public static Process WordOrWriterProcess = null;
        /// <summary>
        /// Startup folder with a trailing backslash so file names can be appended directly.
        /// </summary>
        public static string appPath = Application.StartupPath + "\\";
        public static bool doLog = false;
        /// <summary>
        /// Millimetres covered by one screen pixel horizontally and vertically, set once in Main
        /// before Form1 is created.
        /// </summary>
        public static double mmPerPixelX;
        public static double mmPerPixelY;
        /// <summary>
        /// Programmets ingångspunkt.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // msg joins all arguments with newlines so the usage box can echo what was passed.
            string msg = "";
            int i = 1;
            bool showHelp = false;
            System.Collections.IEnumerator myEnumerator = args.GetEnumerator();

            myEnumerator.Reset();
            while (myEnumerator.MoveNext())
            {
                msg += (i == 1 ? myEnumerator.Current : "\n" + myEnumerator.Current);
                // Matching is case-insensitive and works in any position, so -H as the third
                // argument also requests help.
                if (myEnumerator.Current.ToString().ToLower() == "-h") showHelp = true;
                i++;
            }

            if (args.Length < 1 || showHelp)
            {
                MessageBox.Show(
                    "Programmet hanterar följande input-parametrar:\n" +
                    "\n1. Sökväg till xml-fil med input-data (obligatorisk uppgift)." +
                    "\nEx: c:\\pyramid\\pydata\\dialog\\user\\anv1\\xmldok.xml" +
                    "\n\n2. Sökväg till wordmall (obl)." +
                    "\nEx: c:\\pyramid\\pydata\\mallar\\pyoffew1.dot" +
                    "\n\n3. Sökväg till wordoffert (obl endast vid utskrift av offert)." +
                    "\nEx: c:\\pyramid\\pydata\\dokument\\1089 10-06-21 17.23.03.doc" +
                    "\n\n4. Detta argument ska innehålla värdet 'EDIT' vid redigering av offertmall " +
                    "(används bara vid redigering av offertmall och är då obl)." +
                    "\n\n5. Om OpenOffice används ska detta argument innehålla värdet 'O'\n" +
                    "(ej obl - MS Word är default)." +
                    "\n\n6. Sökväg till mapp för bilder\n" +
                    "(ej obl. Obs att inskickad parameter måste ha dubbla backslashar sist i strängen" +
                    "(pga escape-tecken))." +
                    "\nEx: c:\\pyramid\\bmp\\\n" +
                    "\n" +
                    "\nDenna input-sträng innehåller:\n" +
                    msg
                    , "Pyramid", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // A Graphics for the desktop handle reports the screen DPI; dividing by 25.4 gives
            // pixels per millimetre and its inverse millimetres per pixel, so 96 DPI gives about
            // 3.78 pixels per mm and 0.2646 mm per pixel.
            using (Graphics gX = Graphics.FromHwnd(IntPtr.Zero))
            {

                double resolutionX = gX.DpiX / 25.4;
                double resolutionY = gX.DpiY / 25.4;

                mmPerPixelX = 1 / resolutionX;
                mmPerPixelY = 1 / resolutionY;

            }//using

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until Form1 closes.
            Application.Run(new Form1(args));
        }
    }
}
