using System;
using System.Text;

namespace obrenex
{
	/*------------------------- UniSend -----------------------------*/
	/// <summary>
	/// This class construct the request and validates/parses replies
	/// A valid request meassage is built in the form of the augmonted backus-naur form. Every message is constructed using the following structure to facilitate easy
	/// identification of the contents of a meassage.
	/// header and metadata + body.   
	/// please refer to the technical documentation in order to understand the structure and the contents of the messages.
	/// 
	/// Request messages are converted to a byte array.
	/// A valid reply will always have its first three bytes with a value less than 32 (non visible character).
	/// and also the first octet will tell what kind of message it is. Please notice that there are exceptions from this rule 
	/// to detect version conflicts before the sizes/lengths of messages can be determined .... 
	/// In order to get a readable reply it is converted back to a String
	/// </summary>
	public class UniSend
	{
		//---- Protected data ----

		private StringBuilder sBuff;
		private int iNr;
		protected static String SEP = "" + '\r';
		private int iMax = 6000; 


		//----------------------------------------------------------------------------
		/// <summary>
		/// Standard constructor, optional for forwards compatibility.
		/// </summary>
		public UniSend()
		{
			sBuff = new StringBuilder(iMax);
		}

		//-------------------------------------------------------
		public void addPar(String sName, String sValue)
		{
			if(iNr < iMax) {
				sBuff.Append(sName + "=" + sValue);
				sBuff.Append(SEP);
			} else
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + iNr + " Max=" + iMax);
		}
		//-------------------------------------------------------
		public void addNameValue(String sNameVal)
		{
			if(iNr < iMax) {
				sBuff.Append(sNameVal);
				sBuff.Append(SEP);
			} else
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + iNr + " Max=" + iMax);
		}

		//-------------------------------------------------------
		public void addParNoDupl(String sTag, String sTagValue)
		{
			if(iNr > iMax) {
				udn_fenvodex.uLog.Log("S", "MaxParCount reached " + iNr + " Max=" + iMax);
				return;
				}
			if((SEP + sBuff.ToString()).IndexOf(SEP + sTag + "=") > -1) {
				return;
				}
			sBuff.Append(sTag + '=' + sTagValue.Trim());
			sBuff.Append(SEP);
			iNr++;
		}

		//-------------------------------------------------------
		public String BufToString(String sType)
		{
			return sType + SEP + sBuff.ToString();
		}
	}
}
