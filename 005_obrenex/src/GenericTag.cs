using System;
using System.Text;
using System.Collections;

namespace obrenex
{
	public class GenericTag
	{
		private string	sTagLine;
		public string	name;
		private bool	bWml;
		FenbezoData		UData;
		FenbezoReply		UReply;
		int				udataIndex;
		int				iFromIx;
		private int		numpar;
		public GenericTag(bool bWml, string s, FenbezoData UData, FenbezoReply uReply, int index, int iFromIx)
		{
			this.bWml		= bWml;			
			this.UData		= UData;			
			this.UReply		= uReply;			
			this.udataIndex	= index;
			this.iFromIx	= iFromIx;
			
			sTagLine		= s.Substring(0, s.IndexOf('>') + 1);

			name			= readParameter(sTagLine, "name");
			
		}
		
		/**
		* This method prepares Fenbezo for the next Call, when
		* this field data is going to be replaced. 
		*/
		public void toQuery()
		{
			int i				= 0;
			i					= sTagLine.IndexOf("[$");
			if (i < 0) return;

			int j				= sTagLine.IndexOf("]", i);
			int c				= sTagLine.IndexOf(":", i);
			if (c != -1 && c < j) j = c;
			
			while (i >=0 && j > i)
			{
				String field		= sTagLine.Substring(i +1, j-(i +1));
				
				UData.addParNoDuplDataFromIx("fenmero.RETFIELD", field, iFromIx);

				i	= sTagLine.IndexOf("[$", j);
								
				j = -1; c=-1;
				if (i> 0)
				{
					j	= sTagLine.IndexOf("]", i);
					c	= sTagLine.IndexOf(":", i);
				}
				if (c != -1 && c < j) j = c;
			}
		}
		
		/**
		* This method replaces references to variables with the real
		* contents. If there is no variable content, this object must be
		* deleted in the calling function. 
		* A tag with no content can remain in the output xml if no
		* such variable was seen in the incomming Fenbezo packet.
		* This will also be a hindrance for the grouping descent stack.
		*/
		public string replace()
		{
			String sVariable, sValue;
			StringBuilder sb	= new StringBuilder(sTagLine.Length + 80);
			int prevEnd			= 0;
			int i				= sTagLine.IndexOf("[$");
			while(i >=0)
			{
				sb.Append(sTagLine.Substring(prevEnd, i-prevEnd));

				int j				= sTagLine.IndexOf("]", i);
				sVariable			= sTagLine.Substring(i+1, j-(i+1));
				
				if (sVariable.Equals("$TIMESTAMP"))
				{
					System.DateTime d	= System.DateTime.Now;
					sb.Append("tmst=" + System.Convert.ToString(d.TimeOfDay));
				}

				int iformatcode			= sVariable.IndexOf(":");
				if (iformatcode != -1)		// We must split the text up after the variable
				{
					int ibegin = iformatcode;
				  ArrayList al				= new ArrayList(4);
					for (int k=iformatcode+1; k<sVariable.Length; k++)
					{
						if ( k<sVariable.Length-1 &&
								(Char.IsDigit(sVariable[k+1]) ||
								sVariable[k+1] == '.') )
						{
 							continue;
						}
						al.Add(sVariable.Substring(ibegin+1, k+1-(ibegin+1)));
						ibegin = k;
					}
					sValue	= UReply.formatVariable(UReply.findinRecord(sVariable.Substring(0,iformatcode), udataIndex), al);
				} else 
				sValue				= UReply.findinRecord(sVariable, udataIndex);

				if (sValue != null)
				{
					sb.Append(sValue);
				}
				
				prevEnd				= j +1;
				i					= sTagLine.IndexOf("[$", j);
			} // End while
			sb.Append(sTagLine.Substring(prevEnd));
			
			if (udataIndex > 0)
			{
				UniTag t = new UniTag();
				sTagLine = sb.ToString();
				if (t.getPos(sTagLine, "name"))
				{
					sb	= new StringBuilder(sTagLine.Length + 5);
					sb.Append(sTagLine.Substring(0, t.iStart));
					if (t.bFnutt) sb.Append("\"");
					sb.Append(name);
					sb.Append("(");
					sb.Append(udataIndex);
					sb.Append(")");
					if (t.bFnutt) sb.Append("\"");
					sb.Append(sTagLine.Substring(t.iEnd));
				}
			}
			return sb.ToString();
		}
		
		public bool hasData() {
			if (sTagLine == null) return false;
			int i				= sTagLine.IndexOf("[$");
			if (i < 0) return false;
			return true;
		}
		
		private string readParameter(string tag, string key) {
			UniTag pos				= new UniTag();
			if (pos.getPos(tag, key)) {
				return tag.Substring(pos.iStartData, pos.iEndData - pos.iStartData);
			}
			return null;
		}

	}
}
