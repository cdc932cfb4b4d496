using System;
using System.Text;
using System.Collections;

namespace obrenex
{
	public class FenbezoReply
	{
		protected dp m_dp = new dp();
		private char[] cSep = new char[13];
		protected dpsection m_dpSect;

    public const int RESULT  = 2;
    public const int TIMEOUT = 3;
    public const int ERROR   = 4;
    public const int GETFILE = 5;
    private int m_iRecord;
		 
		public int		m_Type;
		protected string	m_Packet;
		protected int	m_record_count;
		protected static string SEP = "\r";
		
		string m_sessionId;
		bool   m_bSSL;

		
		public FenbezoReply(string sessionId, string PacketData, bool bSSL)
		{
			m_Packet = PacketData;
			m_sessionId = sessionId;
			m_bSSL = bSSL;
		}
		
		public FenbezoReply(string sessionId, bool bSSL)
				: this(sessionId, "", bSSL)
		{
		}

		public FenbezoReply(bool bSSL)
				: this(null, "", bSSL)
		{
		}

		/**
		* When the reply packet has been read in, an FenbezoReply
		* object is created, then set with the packet
		*/
		public void setPacket(string PacketData)
		{
			m_Packet = PacketData;
		}


		/**
		* Diagnosis: the module is terminating because of a mistake in the reply packet.
		* RESULT  = 2,TIMEOUT = 3, ERROR  = 4, GETFILE = 5;
		*/
		public void setPacketERROR()
		{
			m_Packet = ERROR+SEP;
		}

		/**
		* Parse the packet of data, each packet begins with a type,
		* which is an integer telling how to handle the packet, followed by
		* the tag=value items.
		* @return true if parse is ok.
		*/
		public bool parsePacket()
		{
			if (m_Packet != null)
			{
				String pPar = "";
				System.Text.StringBuilder sb= new System.Text.StringBuilder();
				sb.Append(m_Packet);

				string[] arPacket	= m_Packet.Split((char)1);
				for (int a=0; arPacket.Length>a; a++) {
					sb.Append(arPacket[a]);
				}

				int par = 0;
				while (arPacket.Length>par)
				{
					switch(m_Type = getType(arPacket[par]))
					{
					case RESULT:
					case TIMEOUT:
					case ERROR:
						for(; arPacket.Length>par; par++)
						{
							pPar = arPacket[par];
							if (pPar.StartsWith("fenmero.XMLLAYOUT")) continue;	// We will never process XMLLAYOUT
                            addPar(pPar);
						}
						return true;

					case GETFILE:
						udn_fenvodex.uLog.Log("UR.ParsePacket m_Type=GETFILE");
						return false;
					
					default: 
						par++;
						continue;
					}
				}
			}
			return false;
		}

		/** 
		* Add one par=value pair to the worker object.
		* If a new section is starting, put it on the sigth stack
		* If  a new record is starting, put it on the sigth stack
		* whereever it is added.
		* ABC: does only work for 'looping' sections.
		*/
		public					 	void addPar(string sTagName, string sTagData)
		{
			if (sTagName.Equals("fenmero.SECTION"))
			{
				m_dpSect	= m_dp.addSection(sTagData);
				m_iRecord = 0;
			} else 
			if (sTagName.Equals("fenmero.SECTIONEND"))
			{
				m_dpSect	= null;
				m_iRecord = 0;
			} 
			else 
			if (sTagName.Equals("fenmero.RECORD"))
			{
				m_iRecord++;
			}
			
			if (m_dpSect != null && m_iRecord > 0)
			{
				if (m_iRecord==1)
				{
					m_dpSect.r.addDesc(sTagName);
				}
				m_dpSect.r.addData(sTagData);
				
			} else
			if (m_dpSect != null)
			{
				m_dpSect.s.add(sTagName, sTagData);
			} 
			else
			{
				m_dp.add(sTagName, sTagData);
			}
		}

		/** 
		* Add one par=value pair to the worker object.
		* If a new section is starting, put it on the sigth stack,
		* whereever it is added.
		* ABC: does only work for 'looping' sections.
		*/
		public					 	void addPar(string sTag)
		{
			int		iequal;
			
			iequal	= sTag.IndexOf("=");
			if (iequal > -1)
			{
				string sTagName;
				string sTagData;
				
				sTagName	= sTag.Substring(0,iequal);
				sTagData	= sTag.Substring(iequal+1,sTag.Length-(iequal+1));
				
				addPar(sTagName, sTagData);
			}
		}

		public void setParNoDupl(string sTag, string sTagValue)
		{
		}
			
		/**
		* Get value of a tag in current section. If the section is a 'store section',
		* just get it. If it is a looping section, use section.tag.record
		*/
		public string find(string sTag)
		{
			return m_dp.get(sTag);
		}

		/** 
		For usage with the DataSection Object...
		Section must be a record-set like one. i.e. with counts
		 */
		
		public void find_SectionInit(string sSection)
		{
			m_dpSect = m_dp.getSection(sSection);
			m_record_count = m_dpSect.r.count();
		}
		
		/**
		* For usage with the DataSection Object...
		*/
		public int getSectionRecordCount()
		{
			return m_record_count;
		}
		
		public	string findRecordInSection(string sSection, 
																	 string sTag, 
																	 int index)
		{
			dpsection dps		= m_dp.getSection(sSection);
			if (index == 0)
			{
				return dps.s.get(sTag);
			}
			else
			{
				return dps.r.get(sTag, index-1);
			}
		}

		/**
		* For usage with the DataSection Object...
		*/
		public	string findinRecord(string sTag, int index)
		{
			if (index == 0)
			{
				return m_dpSect.s.get(sTag);
			}
			else
			{
				return m_dpSect.r.get(sTag, index-1);
			}
		}
		
		/*
		* For usage with the DataSection Object...
		*/
		public		int	  thereIsASelectionField(int iFromWhere, int index)
		{
			return m_dpSect.s.findBeginsWith(iFromWhere, "$SEL");
		}
		
		/**
		* Just for selection fields,
		* i.e. tagname BEGINS with $SEL!!!!
		*/
		public		string getSelectionField(int ix)
		{
			return m_dpSect.s.gettag(ix);
		}	

		/** 
		* Returns the packet type
		* This is important because it tells us if this is
		* a result from the FENBEZO system or if the Web module
		* has terminated for some reason!
		*/
		public	int getType()
		{
			return m_Type;
		}

		/** 
		* Returns the packet type
		* This is important because it tells us if this is
		* a result from the FENBEZO system or if the Web module
		* has terminated for some reason!
		*/
		private	int getType(string Token)
		{
			int i;
			System.Int32.TryParse(Token, out i);
			return i;
		}

		private string getstring(string Token)
		{
			return Token.ToString();
		}

		/**
		* This method shall just put the variable through
		* a chain of formatcodes, if any.
		*/
		public string formatVariable(string variable, ArrayList formatcodes)
		{
			if (variable.Equals("")) return "";
			for (int i=0; i<formatcodes.Count; i++)
			{
				string formatcode = (string)formatcodes[i];
				if (formatcode.Equals("U") || formatcode.Equals("X1"))
				{
					variable = variable.ToUpper();
				} else
					if (formatcode.StartsWith("I"))
				{
					int k				= System.Convert.ToInt32(formatcode.Substring(1));
					variable = variable.ToLower().Trim();
					if (variable.Length >= k)
					{
						variable = variable.Substring(variable.Length - k);
					} else
					{
						StringBuilder sbi		= new StringBuilder(k);
						for(int j=0; j<k-variable.Length ; j++)
						{
							sbi.Append(" ");
						}
						sbi.Append(variable);
						variable = sbi.ToString();
					}
				} else
					if (formatcode.Equals("X2"))
				{
					variable = variable.ToLower();
				} else 
					if (formatcode.Equals("X3"))
				{
					variable = variable.Substring(0,1).ToUpper() + variable.Substring(1).ToLower();
				} else 
					if (formatcode.Equals("Z"))
				{
					variable = variable.Equals("0")? "": variable;
				} else 
					if (formatcode.Equals("W0"))
				{
					StringBuilder sb0							= new StringBuilder(variable.Length+25);
					for (int j=0; j<variable.Length; j++)
					{
						char e											= variable[j];
						if (e == '%') sb0.Append("%%");
						else if (e == '$') sb0.Append("$$");
						else sb0.Append(e);
					}
					variable = sb0.ToString();
				} else 
					if (formatcode.Equals("W1"))
				{
					StringBuilder sb1							= new StringBuilder(variable.Length+4);
					for (int j=0; j<variable.Length; j++)
					{
						char e											= variable[j];
						if (e == '\'') sb1.Append("\\'");
						else if (e == '\\') sb1.Append("\\\\");
						else sb1.Append(e);
					}
					variable = sb1.ToString();
				} else 
					if (formatcode.Equals("W3"))
				{
					StringBuilder sb3							= new StringBuilder(variable.Length+12);
					for (int j=0; j<variable.Length; j++)
					{
						int  e											= variable[j];
						if (e == '&' && j + 6<=variable.Length &&
							variable.Substring(j, j+6-j).Equals("&quot;")) {
							sb3.Append("%22"); 
							j	+=5;
							continue;
						}
						else if (e<128 &&
							(e<=34 || e>=39) &&
							e!= '"' &&
							e!= '\'' &&
							e!= '+' &&
							e!= '=' &&
							e!= ' ' &&
							e!= '?') 
						{
							sb3.Append((char)e);
						}
						else
						{
							sb3.Append("%");
							sb3.Append(e.ToString("X2"));
						}
					}
					variable = sb3.ToString();
				} else 
					if (formatcode.Equals("W4"))// <BR> --> CR+LF
				{
					StringBuilder sb4							= new StringBuilder(variable.Length+25);
					for (int j=0; j<variable.Length; j++)
					{
						int  e											= variable[j];
						if (e == '<' && j + 3<variable.Length &&
							variable.Substring(j , j+4-j).Equals("<BR>"))  {
							sb4.Append("\r\n"); 	// An XSLT output statesment
																		// works for xml, but not for wml.
							j	+=3;
							continue;
						}
						sb4.Append((char)e);
					}
					variable = sb4.ToString();
				} else 
					if (formatcode.Equals("W5"))
				{
					StringBuilder sb5							= new StringBuilder(variable.Length+12);
					for (int j=0; j<variable.Length; j++)
					{
						int    e										= variable[j];
						if (e == '&' && j + 6<=variable.Length &&
							variable.Substring(j, j+6-j).Equals("&quot;"))  {
							sb5.Append("&quot;"); 
							j	+=5;
							continue;
						}
						if (e<128 &&
							(e<=34 || e>=39) &&
							e!= '"' &&
							e!= '\'' &&
							e!= '+' &&
							e!= '=' &&
							e!= '?' ) 
						{
							sb5.Append((char)e);
						}
						else
						{
							sb5.Append("&#");
							sb5.Append(e);
							sb5.Append(";");
						}
					}
					variable = sb5.ToString();
				} else 
					if (formatcode.Equals("W6"))
				{
					StringBuilder sb6						= new StringBuilder(variable.Length+25);
					bool bok										= false;
					for (int j=0; j<variable.Length; j++)
					{
						int  e											= variable[j];
						if (e == '<' || e == 139 ) bok = true;
						else if (e == '>' || e == 155) bok = false;
							
						if (e == 10 || e == 13) 
						{
							sb6.Append(" ");
							if (e == 13 && j < variable.Length-1 &&
								variable.Substring(j, j+2-j).Equals("\r\n"))
								j++;
							continue;
						}
						if (bok && e == '&' && j + 6<=variable.Length &&
							variable.Substring(j , j+6-j).Equals("&quot;"))  {
							sb6.Append("\"");	
							j	+=5;
							continue;
						}
						if (e == '[' && j + 6<variable.Length &&
							variable.Substring(j , j+7-j).Equals("[!ubr!]"))  {
							j	+=6;
							continue;
						}
						sb6.Append((char)e);
					}
					variable = sb6.ToString();
				} else 
					if (formatcode.Equals("W7"))
				{
					StringBuilder sb7						= new StringBuilder(variable.Length+25);
					bool bok										= false;
					for (int j=0; j<variable.Length; j++)
					{
						int  e											= variable[j];
						if (e == '<' || e == 139 ) bok = true;
						else if (e == '>' || e == 155) bok = false;
							
						if (e == 10 || e == 13) 
						{
							sb7.Append(" ");
							if (e == 13 && j < variable.Length-1 &&
								variable.Substring(j, j+2-j).Equals("\r\n"))
								j++;
							continue;
						}
						if (bok && e == '&' && j + 6<=variable.Length &&
							variable.Substring(j , j+6-j).Equals("&quot;"))  {
							sb7.Append("\"");	
							j	+=5;
							continue;
						}
						sb7.Append((char)e);
					}
					variable = sb7.ToString();
				}
			}
			return variable;
		}
	}
}
