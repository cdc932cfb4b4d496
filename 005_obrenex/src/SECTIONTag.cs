/*
 * Reads the attributes of a section's opening tag into public fields once, in the constructor. A
 * value holding "[$x]" is replaced by what the query finds for "$x", or by null when there is no
 * query. Absent name, command, database, index and beta become empty strings. Key and xml stay
 * null when absent, so hasKey and isXMLSection can tell them apart.
 */
using System;

namespace obrenex
{
	/// <summary>
	/// SECTION tag: NAME, COMMAND, DATABASE, INDEX, KEY, COUNT, BETA and XML attributes of a
	/// template section; a value "[$x]" is taken from the query as in XMLGRAPHICTag.
	/// </summary>
	public class SECTIONTag
	{
		private string at;
		private FenbezoData udQuery;
		private string sXMLName;
		private int iReadRecords;

		public string sName;
		public string sCommand;
		public string sDatabase;
		public string sIndex;
		public string sKey;
		public string sBeta;
		public int count = -1;
		public int index;

		public SECTIONTag(string tag) : this(tag, null)
		{
		}

		public SECTIONTag(string tag, FenbezoData q)
		{
			// Only the opening tag, up to and including the first '>', is searched. With no '>'
			// this is empty, so every attribute reads as absent.
			at = tag.Substring(0, tag.IndexOf('>') + 1);
			udQuery = q;
			sName = readParameter("name") ?? "";
			sCommand = readParameter("command") ?? "";
			sDatabase = readParameter("database") ?? "";
			sIndex = readParameter("index") ?? "";
			sKey = readParameter("key");
			sBeta = readParameter("beta") ?? "";
			sXMLName = readParameter("xml");
			string sCount = readParameter("count");
			// A failed parse sets count to 0, so it is put back to -1; an empty count keeps the
			// initial -1. For example, count="abc" gives -1 and count="5" gives 5.
			if (sCount != null && sCount.Length > 0 && !Int32.TryParse(sCount, out count))
			{
				count = -1;
			}
		}

		private string readParameter(string key)
		{
			UniTag ut = new UniTag();
			if (!ut.getPos(at, key))
			{
				return null;
			}
			string value = at.Substring(ut.iStartData, ut.iEndData - ut.iStartData);
			int indx = value.IndexOf("[$");
			if (indx > -1)
			{
				value = udQuery != null ? udQuery.find(value.Substring(indx + 1, value.IndexOf("]") - indx - 1)) : null;
			}
			return value;
		}

		public bool isXMLSection()
		{
			return sXMLName != null;
		}

		public string getXMLName()
		{
			return sXMLName;
		}

		public bool hasKey()
		{
			return sKey != null;
		}

		public void setreadrecords(int i)
		{
			iReadRecords = i;
		}

		public void setreadrecords(string s)
		{
			int i;
			iReadRecords = Int32.TryParse(s, out i) ? i : 0;
		}

		public int getreadrecords()
		{
			return iReadRecords;
		}
	}
}
