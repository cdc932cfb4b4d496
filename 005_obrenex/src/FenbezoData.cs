using System;
using System.Web;
using System.Text;
using System.IO;

namespace obrenex
{
	public class FenbezoData
	{
		public static int DEF_NPARS = 2000;
		protected static String SEP = "\r";
		public static int QUERY = 1;
		public static int RESULT = 2;
		public static int TIMEOUT = 3;
		public static int ERROR = 4;
		public static int GETFILE = 5;

		protected int m_Type;		/** The packet type as defined above */
		protected int m_iParCount;    /** The number of tag strings, which are stored in the m_sTag array*/
		protected int m_iParCountMax; /** The maximum number of tag strings in the m_sTag array*/
		protected String[] m_sTag;  /** All tags */
		protected String m_Packet;	/** The packet string */
		protected int m_find_from;
		protected int m_find_to;
		protected int m_record_count;

		public FenbezoData(String PacketData)
		{
			m_Packet = PacketData;
		}

		public FenbezoData()
		{
		}

		public void setPacket(String PacketData)
		{
			m_Packet = PacketData;
		}

		public void setPacketERROR()
		{
			m_Packet = ERROR + SEP;
		}

		/** Parse the String containing the Fenbezo protocol packet and
		create an array of the tags as substrings.
		The resulting tags are stored in the FenbezoData class.
		The method returns true if a valid type packet is recognized and false otherwise */
		public bool parsePacket()
		{
			if (m_Packet != null) 
			{
				int type, index = 0;
				char char1 = Convert.ToChar(SEP.Substring(0, 1));
				//Parse Java style
				String[] packArr = m_Packet.Split(char1); 
				for ( ; packArr.Length > index; index++)
				{ 
					String sTag;
					type = m_Type = getType(packArr[index]);

					switch (type)
					{
						case 1:	/** A Query from the user */
						{
							setInit(0);	/* Initialize packet for default number of parameters */
							for ( ; packArr.Length > index; index++)
							{
								sTag = packArr[index];
								addPar(sTag);
							}
							return true;
						}
						case 2:	/** Result message */
						{
							setInit(0);	/* Initialize packet for default number of parameters */
							for ( ; packArr.Length > index; index++)
							{
								sTag = packArr[index];
								addPar(sTag);
							}
							return true;
						}
						case 3:	/** TimeOut message */
						{
							setInit(40);	/* Initialize packet for default number of parameters */
							for ( ; packArr.Length > index; index++)
							{
								sTag = packArr[index];
								addPar(sTag);
							}
							return true;
						}
						case 4:	/** Error message */
						{
							setInit(40);	/* Initialize packet for default number of parameters */
							for ( ; packArr.Length > index; index++)
							{
								sTag = packArr[index];
								addPar(sTag);
							}
							return true;
						}
						case 5:	/** Get a file from Fenbezo */
						{
							setInit(40);	/* Initialize packet for default number of parameters */
							bool bEnd = false;
							String FILENAME = "", ext = "";
							for ( ; packArr.Length > index; index++)
							{
								sTag = packArr[index];
								bool bAdd = true;
								if (sTag.StartsWith("$FILENAME")) 
									bAdd = false;
										
								else if (sTag.StartsWith("fenmero.FILETYPE"))
								{
									ext = sTag.Substring(sTag.IndexOf('=') + 1);
									if (ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
									{
										FILENAME = "tmpxxx." + ext.ToLower();
										addPar("$FILENAME", FILENAME);
										FILENAME = "JavaWebServer1.1.3public_html" + FILENAME;
									}
									bAdd = false;
								}
								else if (sTag.StartsWith("fenmero.END"))
								{
									bEnd = true;
								}
								if (bAdd) 
									addPar(sTag);
								if (bEnd) 
									break;
							}
							if (bEnd)
							{
								int strtPos;
								int charCount;
								String hitta = "fenmero.END=" + SEP;
								charCount = Convert.ToInt32(find("fenmero.SIZE"));
								int epos = m_Packet.LastIndexOf (hitta);
								int dataChecksum;
								int fenmeroChecksum = 0;
								try
								{
									fenmeroChecksum = Convert.ToInt32(find("fenmero.CHECKSUM"));
								}
								catch 
								{
								}
								if (epos > 0)
								{
									strtPos = epos + hitta.Length;
									if (fenmeroChecksum != 0)
									{
										dataChecksum = 0;
										for (int i = strtPos; i < strtPos + charCount; i++)
										{
											dataChecksum += m_Packet[i];
										}
									}
									else
										dataChecksum = 0;
									if (fenmeroChecksum == dataChecksum || fenmeroChecksum == 0)
									{
										try
										{
											StreamWriter outFile = null;
											if (File.Exists(FILENAME))
											{
												outFile = File.AppendText(FILENAME);
											}
											else
												outFile = File.CreateText(FILENAME);
											for (int i = strtPos; i < m_Packet.Length; i++)
											{
												outFile.Write(m_Packet[i]);
											}
											outFile.Close();
										}
										catch
										{
											udn_fenvodex.uLog.Log("X", "Error writing to " + FILENAME);
										}
									}
									else
										udn_fenvodex.uLog.Log("X", "Checksum error: file="+FILENAME + 
											"Checksum=" + dataChecksum +
											"Given checksum=" + fenmeroChecksum);
								}
							}
							else
								udn_fenvodex.uLog.Log("A", "Filewrite type 5 error");
							return true;
						}
					}
				}
			}
			return false;
		}

		/** Build a packet to send to Fenbezo */
		public String buildPacket(int type)
		{
			StringBuilder sb = new StringBuilder();
			switch (type)
			{
				case 1:	/** A Query from the user */
				case 2:	/** Result message */
				{
					sb.Append(type + SEP);
					for (int j = 0; j < m_iParCount; j++)
					{
						sb.Append(m_sTag[j]);
						sb.Append(SEP);
					}
					break;
				}
			}
			return sb.ToString();
		}

		/** Initialize space for number of parameters */
		public void setInit(int nPars)
		{
			if (nPars == 0)
				nPars = DEF_NPARS;
			m_iParCountMax = nPars;
			m_sTag = new String[nPars];
			m_iParCount = 0;
		}

		/** Add a Tag string to a Fenbezo HTTP packet */
		public void addPar(String sTag)
		{
			if (m_iParCount >= m_iParCountMax)
			{
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + m_iParCount + " Max=" + m_iParCountMax);
				return;
			}
			m_sTag[m_iParCount] = sTag.Trim();
			m_iParCount++;
		}

		/** Add a Tag string and a Tag value string to a Fenbezo HTTP packet */
		public void addPar(String sTag, String sTagValue)
		{
			if (m_iParCount >= m_iParCountMax)
			{
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + m_iParCount + " Max=" + m_iParCountMax);
				return;
			}
			m_sTag[m_iParCount] = sTag + '=' + sTagValue.Trim();
			m_iParCount++;
		}

		/** Add a Tag string and a Tag value string to a Fenbezo HTTP packet -
			if no duplicate tag str exists */
		public void addParNoDupl(String sTag, String sTagValue)
		{
			if (m_iParCount >= m_iParCountMax)
			{
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + m_iParCount + " Max=" + m_iParCountMax);
				return;
			}
			for (int i = 0; i < m_iParCount; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "="))
					return;
			}
			m_sTag[m_iParCount] = sTag + '=' + sTagValue.Trim();
			m_iParCount++;
		}

		/** Add a Tag string and a Tag value string to a Fenbezo HTTP packet starting at iFromIndex -
			if no duplicate tag value str exists */
		public void addParNoDuplDataFromIx(String sTag, String sTagValue, int iFromIndex)
		{
			if (m_iParCount >= m_iParCountMax)
			{
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + m_iParCount + " Max=" + m_iParCountMax);
				return;
			}
			for (int i = iFromIndex; i < m_iParCount; i++)
			{
				if (sTagValue.Equals(m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1)))
					return;
			}
			m_sTag[m_iParCount] = sTag + '=' + sTagValue.Trim();
			m_iParCount++;
		}

		/** Set the Tag value string of an existing Tag string in a Fenbezo HTTP packet */
		public void setParNoDupl(String sTag, String sTagValue)
		{
			for (int i = 0; i < m_iParCount; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "="))
				{
					m_sTag[i] = sTag + '=' + sTagValue.Trim();
					return;
				}
			}
		}

		/** Find Tag string with the Tag value string in the HTTP packet */
		public String find(String sTag)
		{
			for (int i = 0; i < m_iParCount; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "="))
				{
					return m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1);
				}
			}
			return "";
		}

		/** Find Tag string with the Tag value string in the HTTP packet given index on tag */
		public String find(String sTag, int index)
		{
			for (int i = 0; i < m_iParCount; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "(" + index + ")="))
				{
					return m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1);
				}
			}
			return "";
		}

		/** Find begin and end of section */
		public void find_SectionInit(String sSection)
		{
			m_find_from = 0;
			m_find_to = 0;
			m_record_count = 0;
			for (int i = 0; i < m_iParCount; i++)
			{
				if (m_sTag[i].Equals("fenmero.SECTION=" + sSection))
				{
					m_find_from = i + 1;
				}
				if (m_find_from > 0 && m_find_to == 0 && m_sTag[i].StartsWith("fenmero.RECORD="))
					m_record_count++;
				if (m_sTag[i].Equals("fenmero.SECTIONEND=" + sSection))
				{
					m_find_to = i;
					return;
				}
			}
			if (m_find_from > 0 && m_find_to == 0)
				m_find_to = m_iParCount;
		}

		/** Return record count */
		public int getSectionRecordCount()
		{
			return m_record_count;
		}


		/** Find Tag string within the section between begin & end ($-tags within record) */
		public String findinRecord(String sTag, int index)
		{
			int recixCount = 0;
			if (index == 0)
			{
				for (int i = m_find_from ; i < m_find_to; i++)
				{
					if (m_sTag[i].StartsWith("fenmero.RECORD=")
						|| m_sTag[i].StartsWith("fenmero.SECTIONEND="))
						return "";
					if (m_sTag[i].StartsWith(sTag + '=') 
						|| m_sTag[i].StartsWith(sTag + '('))
					{
						return m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1);
					}
				}
			}
			else
			{
				for (int i = m_find_from ; i < m_find_to; i++)
				{
					if (m_sTag[i].StartsWith("fenmero.RECORD="))
					{
						recixCount++;
						if (recixCount == index)
						{
							for (int j = i + 1; j < m_find_to; j++)
							{
								if (m_sTag[j].StartsWith(sTag + '=')
									|| m_sTag[j].StartsWith(sTag + '('))
								{
									return m_sTag[j].Substring(m_sTag[j].IndexOf('=') + 1);
								}
							}
							return "";
						}
					}
				}
			}
			return "";
		}

		public int thereIsASelectionField(int iFromWhere, int index)
		{
			int from = 0;
			if (iFromWhere == 0)
				from = m_find_from;
			else
				from = iFromWhere;
			if (index == 0)
			{
				for (int i = from ; i < m_find_to; i++)
				{
					if (m_sTag[i].StartsWith("$SEL"))
					{
						return i;
					}
				}
			}
			else
			{
				for (int i = from ; i < m_find_to; i++)
				{
					if (m_sTag[i].StartsWith("fenmero.RECORD=" + index))
					{
						for (int j = i + 1; j < m_find_to; j++)
						{
							if (m_sTag[j].StartsWith("$SEL"))
								return j;
						}
					}
				}
			}
			return 0;
		}

		public String getSelectionField(int iFromWhere)
		{
			return m_sTag[iFromWhere];
		} 

		/** Find Tag string with the Tag value string within the section begin & end */
		public String findInSection(String sTag)
		{
			for (int i = m_find_from; i < m_find_to; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "="))
				{
					return m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1);
				}
			}
			return "";
		}

		public String findInSection(String sTag, int index)
		{
			for (int i = m_find_from ; i < m_find_to; i++)
			{
				if (m_sTag[i].StartsWith(sTag + "(" + index + ")="))
				{
					return m_sTag[i].Substring(m_sTag[i].IndexOf('=') + 1);
				}
			}
			return "";
		}

		/** Get the packet type */
		public int getType()
		{
			return m_Type;
		}

		public int getParCount()
		{
			return m_iParCount;
		}

		/** get the token with index iIndex stored in the current FenbezoData class */
		public String getTag(int iIndex)
		{
			if (iIndex >= m_iParCount)
				return "";
			return m_sTag[iIndex];
		}

		/** If the token is a packet type, it is converted to an integer */
		private int getType(String Token)
		{
			return Convert.ToInt32(Token);
		}

		/** If the token is a length, it is converted to an integer */
		private int getLength(String Token)
		{
			return Convert.ToInt32(Token);
		}
	}
}
