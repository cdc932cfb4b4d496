/*
 * Reads a semicolon-separated text file from the Windows directory into one flat list of records,
 * each tagged with the register it belongs to. A line that starts with an upper-case letter opens
 * a register, and the '#' lines after it become that register's records, so the list keeps the
 * file's grouping order. Callers create an instance, call ReadPyWordTxt once, then take the list
 * from GetAllFields.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace PyramidOpenOfficeExtension
{
    class PyWordTxt
    {
        private const String FILE_PYWORD = "pyword.txt";
        /// <summary>
        /// Static, so the last resolved path is shared by all instances; it is set before any read
        /// so that error messages can name it.
        /// </summary>
        private static String pyWordFile = "";

        /// <summary>
        /// One record: header is the register line it was read under, datanr is the first field
        /// (starting with '#'), and descr and value are the second and third fields.
        /// </summary>
        public struct TableValues 
        {
            public string header;
            public string datanr;
            public string descr;
            public string value;
        };

        //#003 header;datanr;descr;value
        //ABCDEFGHIJKLMNOPQRSTUVWXYZ
        //#003;Verksamhet;2 nedan gäller endast uppdrag;INGEN
        //#011;Avseende;Avdelning;
        //#012;Avseende;Verksamhetsområde;Kommun/landsting
        private List<TableValues> List_TableValues = null;

        public PyWordTxt()
        {
            List_TableValues = new List<TableValues>();
        }

        private void ShowMessageBoxInfo(String msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "Pyramid", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        //  Hämta all information
        public bool ReadPyWordTxt()
        {
            try
            {
                pyWordFile = System.Environment.GetEnvironmentVariable("WinDir") + "\\" + FILE_PYWORD;

                if (!File.Exists(pyWordFile))
                {
                    ShowMessageBoxInfo("Kan inte infoga fält. Nödvändig fil '" + pyWordFile + "' saknas.");
                    return false;
                }

                // Encoding.Default reads the file in the system's ANSI code page.
                using (StreamReader sr = new StreamReader(pyWordFile, System.Text.Encoding.Default))
                {
                    String line = "";
                    String table = "";
                    char[] splitchar = { ';' };
                    string[] words;
                    int row = 0;
                    int txt;

                    while ((line = sr.ReadLine()) != null)
                    {
                        ++row;
                        if (row == 1) continue; // Utelämna rubrikraden
                        if (line.Length == 0) continue;

                        txt = Convert.ToChar(line.Substring(0, 1));
                        // Only ASCII A–Z (65–90) starts a register, and the whole line becomes the
                        // header; '#' lines seen before any register are dropped, and all other
                        // lines are ignored.
                        if (txt >= 65 && txt <= 90)  // bokstav
                        {
                            table = line;
                        }
                        else if (line.Substring(0, 1) == "#" && table != "")
                        {
                            TableValues temp = new TableValues();

                            // E.g. '#011;Unit;Sales' gives datanr '#011', descr 'Unit' and value
                            // 'Sales', and any fourth field is ignored; a line with fewer than
                            // three fields throws here, ending the read through the catch and
                            // keeping the records already added.
                            words = line.Split(splitchar);

                            temp.header = table;
                            temp.datanr = words[0];
                            temp.descr = words[1];
                            temp.value = words[2];

                            List_TableValues.Add(temp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionBox.Show(ex, "Fel vid läsning av " + pyWordFile + "(004).");
                return false;
            }

            return true;
        }

        public List<TableValues> GetAllFields()
        {
            return List_TableValues;
        }
    } // End of public class PyWordTxt
}
