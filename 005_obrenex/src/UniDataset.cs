/*
 * Loads a reply packet of name=value items into a DataSet whose tables the caller must add first
 * through addTable, because the loaders look tables up by name and never create them. setPacket
 * and setPacket2 split the packet on character 1 and walk the items with a small state: the
 * current section table, the current record table and the row being filled. Section markers open a
 * row in the named table, record markers start a row that is added only when $RECSTOP arrives, and
 * other items become column values of the current row.
 */
using System;
using System.Data; 

namespace obrenex
{
	public class UniDataset
	{
        private DataSet ds;

		public UniDataset()
		{
            ds = new DataSet();
		}

        /// <summary>
        /// Items without '=' are skipped. Any exception, such as an unknown table or column, ends
        /// the walk at that item after logging its name and value; rows already added stay in the
        /// set. The method returns true in every case, including a null packet.
        /// </summary>
        public bool setPacket(string sPacket)
        {
            string[] arrPacket;
            string sName = "";
            string sValue = "";
            DataTable dt = null;
            DataRow dr = null;
            string tbTable = "";
            string tbName = "";

            if (sPacket != null)
            {
                arrPacket = sPacket.Split((char)1);
                
                try
                {
                    for (int i = 0; i < arrPacket.Length; i++)
                    {
                        if (arrPacket[i].IndexOf("=") > -1)
                        {
                            sName = arrPacket[i].Substring(0, arrPacket[i].IndexOf("="));
                            // Everything after the first '=' is the value, and both parts are
                            // trimmed, so "qty = 2 " gives column qty and value "2".
                            sValue = arrPacket[i].Substring(arrPacket[i].IndexOf("=") + 1, arrPacket[i].Length - 1 - arrPacket[i].IndexOf("="));
                            sName = sName.Trim();
                            sValue = sValue.Trim();

                            if (sName == "fenmero.SECTION")
                            {
                                tbTable = sValue;
                                // A section gets one row, added at once and filled by the items
                                // that follow. Example: SECTION=HEAD, no=17, SECTIONEND=x leaves
                                // table HEAD with one row whose no column is "17".
                                dr = ds.Tables[tbTable].NewRow();
                                ds.Tables[tbTable].Rows.Add(dr);
                            }
                            else if (sName == "fenmero.SECTIONEND")
                            {
                                dr = null;
                                tbTable = "";
                            }
                            else if (sName == "fenmero.RECORD")
                            {
                                // The item right after fenmero.RECORD only names the record table,
                                // with a leading '$' dropped; its value is not stored, and the
                                // loop increment then moves past it. Its name is not trimmed, and
                                // an item without '=' or a RECORD at the very end throws and ends
                                // the walk.
                                i++;
                                sName = arrPacket[i].Substring(0, arrPacket[i].IndexOf("="));
                                sValue = arrPacket[i].Substring(arrPacket[i].IndexOf("=") + 1, arrPacket[i].Length - 1 - arrPacket[i].IndexOf("="));
                                if (sName.Substring(0, 1) == "$")
                                {
                                    tbName = sName.Substring(1, sName.Length - 1);
                                }
                                else
                                {
                                    tbName = sName;
                                }
                                // The row is filled by the following items and added to its table
                                // only on $RECSTOP.
                                dr = ds.Tables[tbName].NewRow();
                            }
                            else if (sName == "$RECSTOP")
                            {
                                // tbName must still hold the table named after fenmero.RECORD; dr
                                // becomes null, so value items up to the next marker are dropped.
                                ds.Tables[tbName].Rows.Add(dr);
                                tbName = "";
                                dr = null;
                            }
                            else if (sName.Length > 3)
                            {
                                if (sName.Substring(0, 4) == "fenmero." && tbTable == "")
                                {
                                    dt = ds.Tables["SESSION"];
                                    if (dt.Rows.Count == 1)
                                    {
                                        dr = dt.Rows[0];
                                        if (dt.Columns[sName] != null)
                                        {
                                            dr[sName] = sValue;
                                        }
                                    }
                                    else
                                    {
                                        dr = dt.NewRow();
                                        dt.Rows.Add(dr);
                                        dr[sName] = sValue;
                                    }
                                }
                                else
                                {
                                    // Values go only to an open row, and the column must exist in
                                    // its table or the indexer throws and the walk stops.
                                    if (dr != null)
                                    {
                                        dr[sName] = sValue;
                                    }
                                }
                            }
                            else
                            {
                                if (dr != null)
                                {
                                    dr[sName] = sValue;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    udn_fenvodex.uLog.Log("D", "UniDataset method setPacket, name = " + sName + " value = " + sValue + e.Message);
                }
            }
            else
            {
                udn_fenvodex.uLog.Log("IniDataset metod setPacket, packet is empty!");
            }

            return true;
        }

	
		/// <summary>
		/// Same walk as setPacket with three differences: sections whose name starts with "rec" get
		/// no row of their own, fenmero.COUNT items are ignored, and a record whose table is
		/// unknown falls back to a row in the current section table.
		/// </summary>
		public bool setPacket2(string sPacket)
        {
            string[] arrPacket;
            string sName = "";
            string sValue = "";
            DataTable dt = null;
            DataRow dr = null;
            string tbTable = "";
            string tbName = "";

            if (sPacket != null)
            {
                arrPacket = sPacket.Split((char)1);
                
                try
                {
                    for (int i = 0; i < arrPacket.Length; i++)
                    {
                        if (arrPacket[i].IndexOf("=") > -1)
                        {
                            sName = arrPacket[i].Substring(0, arrPacket[i].IndexOf("="));
                            sValue = arrPacket[i].Substring(arrPacket[i].IndexOf("=") + 1, arrPacket[i].Length - 1 - arrPacket[i].IndexOf("="));
                            sName = sName.Trim();
                            sValue = sValue.Trim();

                            if (sName == "fenmero.SECTION")
                            {
                                tbTable = sValue;
                                // A section name shorter than three characters makes Substring
                                // throw, which ends the walk through the catch.
                                if (!tbTable.Substring(0,3).Equals("rec"))
                                {
                                    dr = ds.Tables[tbTable].NewRow();
                                    ds.Tables[tbTable].Rows.Add(dr);
                                }
                            }
                            else if (sName == "fenmero.SECTIONEND")
                            {                                
                                dr = null;
                                tbTable = "";
                            }
							else if (sName == "fenmero.COUNT")	// BUF dosen't set a end-tag.
							{
							}
                            else if (sName == "fenmero.RECORD")
                            {
                                i++;
                                sName = arrPacket[i].Substring(0, arrPacket[i].IndexOf("="));
                                sValue = arrPacket[i].Substring(arrPacket[i].IndexOf("=") + 1, arrPacket[i].Length - 1 - arrPacket[i].IndexOf("="));
                                if (sName.Substring(0, 1) == "$")
                                {
                                    tbName = sName.Substring(1, sName.Length - 1);
                                }
                                else
                                {
                                    tbName = sName;
                                }
                                if (ds.Tables.IndexOf(tbName) > - 1)
                                {
                                    dr = ds.Tables[tbName].NewRow();
                                }
                                else
                                {
                                    //Lost packet hack
                                    dr = ds.Tables[tbTable].NewRow();
                                    // The row is added straight to the section table, and i is
                                    // stepped back so the item after RECORD is read again on the
                                    // next pass as a column of this row. Example: SECTION=recA,
                                    // RECORD=1, x=5 with no table x: recA gets a row with x = "5".
                                    ds.Tables[tbTable].Rows.Add(dr);
                                    i--;
                                }

                            }
                            else if (sName == "$RECSTOP")
                            {
                                ds.Tables[tbName].Rows.Add(dr);
                                tbName = "";
                                dr = null;
                            }
                            else if (sName.Length > 3)
                            {
                                if (sName.Substring(0, 4) == "fenmero." && tbTable == "")
                                {
                                    dt = ds.Tables["SESSION"];
                                    if (dt.Rows.Count == 1)
                                    {
                                        dr = dt.Rows[0];
                                        if (dt.Columns[sName] != null)
                                        {
                                            dr[sName] = sValue;
                                        }
                                    }
                                    else
                                    {
                                        dr = dt.NewRow();
                                        dt.Rows.Add(dr);
                                        dr[sName] = sValue;
                                    }
                                }
                                else
                                {
                                    if (dr != null)
                                    {
                                        dr[sName] = sValue;
                                    }
                                }
                            }
                            else
                            {
                                if (dr != null)
                                {
                                    dr[sName] = sValue;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    udn_fenvodex.uLog.Log("D", "UniDataset method setPacket, name = " + sName + " value = " + sValue + e.Message);
                }
            }
            else
            {
                udn_fenvodex.uLog.Log("IniDataset metod setPacket, packet is empty!");
            }

            return true;
        }

		
		/// <summary>
		/// Tables must be added before a packet is loaded; the DataSet rejects a second table with
		/// the same name.
		/// </summary>
		public void addTable(DataTable tbTable)
        {
            ds.Tables.Add(tbTable);
        }

        /// <summary>
        /// Returns null when no table has that name.
        /// </summary>
        public DataTable getTable(string tbTableName)
        {
            return ds.Tables[tbTableName];
        }

        /// <summary>
        /// Returns the live DataSet, so changes the caller makes show in later loads and lookups.
        /// </summary>
        public DataSet getDataset()
        {
            return ds;
        }
	}
}
