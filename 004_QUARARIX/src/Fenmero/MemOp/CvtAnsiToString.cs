/*
 * Converts between byte arrays and strings one byte per char, stopping at the first zero byte, and
 * cleans display text of line breaks and ampersands.
 */
using System;
namespace Fenmero.MemOp
{
	class CvtAnsiToString
	{

		public static String Cvt(byte[] b)
		{
			int i = 0;
			while( i < b.Length && b[i] != 0) i++;
			char[] c = new char[i];

			for(int j=0;j<i && b[j] != 0;j++) c[j] = (char) b[j];
			return new string(c);
		}

		public static byte [] Cvt(char[] c)
		{
			byte[] b;

			int len = c.GetLength(0);
			b = new byte[len];
			for(int i=0;i<len;i++)
			{
				b[i] = (byte) c[i];
			}
			return b;
		}

		/// <summary>
		/// Each CR becomes a space and each LF is dropped, so "a\r\nb" becomes "a b".
		/// </summary>
		public static String StripCRLF(string s)
		{
			int cnt = s.Length;

			string ret = "";

			for(int i=0;i<cnt;i++)
			{
				if(s[i] == '\r' ) ret += " ";
				else if(s[i] == '\n' ) continue;
				else ret += s[i];
			}
			return ret;
		}

		public static String StripAnd(string s)
		{
			string ret = s;
			// Doubled ampersands survive as one and single ones vanish: "a&&b&c" becomes "a&bc".
			ret = ret.Replace("&&", "@@@");
			ret = ret.Replace("&", "");
			ret = ret.Replace("@@@", "&");

			return ret;
		}

	}
}
