/*
 * Rewrites the src, alt and title attributes of an image tag whose values hold a $-prefixed field
 * token. The constructor keeps the tag up to its first '>', records where each attribute value
 * lies and extracts each token. Callers read the tokens, pass replacement values to the setters,
 * then call toString2, which copies the tag and splices each attribute back with its token
 * replaced, in the order the attributes appear.
 */
using System;
using System.Text;

namespace obrenex
{
	public class IMGTag
	{
		/// <summary>
		/// 10000 marks an attribute that was not found; toString2 compares the three starts to
		/// choose the write order and tests against 10000 to skip absent ones.
		/// </summary>
		int iSrc = 10000;
		int iAlt = 10000;
		int iTitle = 10000;
		
		string at;
		string src, srcValue;
		string alt, altValue;
		string title, titleValue;
		
		int iSrcEnd, iAltEnd, iTitleEnd;
		private static bool bDEBUG = false;

		public IMGTag(string s)
		{
			// If there is no '>', IndexOf gives -1 and the kept tag is empty.
			at = s.Substring(0, s.IndexOf('>') + 1);
			src = readParameter(at, "src");
			alt = readParameter(at, "alt");
			title = readParameter(at, "title");
			
			srcValue = subParameter(src);
			altValue = subParameter(alt);
			titleValue = subParameter(title);
			// With the static debug flag set, the src token is overwritten by a fixed text, which
			// toString2 writes into src unless setSrcDataValue replaces it.
			if (bDEBUG) {
          srcValue = "nu blommar det i hagen";
			}
		}
		
		/// <summary>
		/// Returns the raw value text of one attribute and, for src, alt and title, stores its
		/// start and end offsets in at for toString2; on no match it returns null and the start
		/// stays 10000.
		/// </summary>
		private string readParameter(string tag, string key) {
			UniTag pos = new UniTag();
			if (pos.getPos(tag, key)) {
				if (key.Equals("src")) {
					iSrc = pos.iStartData;
					iSrcEnd = pos.iEndData;
				} else if (key.Equals("alt")) {
					iAlt = pos.iStartData;
					iAltEnd = pos.iEndData;
				} else if (key.Equals("title")) {
					iTitle = pos.iStartData;
					iTitleEnd = pos.iEndData;
				}
				return tag.Substring(pos.iStartData, pos.iEndData - pos.iStartData);
			}
			return null;
		}
		
		/// <summary>
		/// Builds "$" plus the characters after the first '$' up to the first one UniDnr.CharOK
		/// rejects; null for a missing attribute or one without '$'.
		/// </summary>
		private string subParameter(string srctag) {
			if (srctag == null) return null;
			StringBuilder rc = null;
			char c;
			int i = srctag.IndexOf('$');
			if (i < 0) return null;
			rc = new StringBuilder("$");
			for (i++; i < srctag.Length; i++) {
				c = srctag[i];
				if (!UniDnr.CharOK(c)) break;
				rc.Append(c);
			}
			return rc.ToString();
		}
		
		public bool isSrcDatafield() {
			if (src == null) return false;
			return (src.IndexOf('$') >= 0);
		}
		
		public bool	isAltDatafield() {
			if (alt == null) return false;
			return (alt.IndexOf('$') >= 0);
		}
		
		public bool isTitleDatafield() {
			if (title == null) return false;
			return (title.IndexOf('$') >= 0);
		}
		
		public string srcDataField() {
			return srcValue;
		}
	
		public void setSrcDataValue(string sValue) {
			srcValue = sValue;
		}
		
		public string altDataField() {
			return altValue;
		}

		public void setAltDataValue(string sValue) {
			altValue = sValue;
		}
	
		public string titleDataField() {
			return titleValue;
		}
		
		public void setTitleDataValue(string sValue) {
			titleValue = sValue;
		}
		
		/// <summary>
		/// Copies at from iLast up to the next attribute start, appends that attribute with its
		/// token replaced, then moves iLast to the attribute end; the tail is copied last. If no
		/// attribute was found, no branch runs and the tag returns unchanged. Example: src at 10,
		/// alt and title at 10000: src is written, neither inner test holds, so only src is
		/// spliced.
		/// </summary>
		public string toString2() {
			StringBuilder sb = new StringBuilder(200);
			int iLast = 0;

			// write order
			if (iSrc < iAlt && iSrc < iTitle) {
				sb.Append(at, iLast, iSrc - iLast);
				sb.Append(partWithValue(src, srcValue));
				iLast = iSrcEnd;
				if (iAlt < iTitle) {
					sb.Append(at, iLast, iAlt - iLast);
					sb.Append(partWithValue(alt, altValue));
					iLast = iAltEnd;
					if (iTitle < 10000) {
						sb.Append(at, iLast, iTitle - iLast);
						sb.Append(partWithValue(title, titleValue));
						iLast = iTitleEnd;
					}
				} else if (iTitle < iAlt) {
					sb.Append(at, iLast, iTitle - iLast);
					sb.Append(partWithValue(title, titleValue));
					iLast = iTitleEnd;
					if (iAlt < 10000) {
						sb.Append(at, iLast, iAlt - iLast);
						sb.Append(partWithValue(alt, altValue));
						iLast = iAltEnd;
					}
				}
			} else if (iAlt < iSrc && iAlt < iTitle) {
				sb.Append(at, iLast, iAlt - iLast);
				sb.Append(partWithValue(alt, altValue));
				iLast = iAltEnd;
				if (iSrc < iTitle) {
					sb.Append(at, iLast, iSrc - iLast);
					sb.Append(partWithValue(src, srcValue));
					iLast = iSrcEnd;
					if (iTitle < 10000) {
						sb.Append(at, iLast, iTitle - iLast);
						sb.Append(partWithValue(title, titleValue));
						iLast = iTitleEnd;
					}
				} else if (iTitle < iSrc) {
					sb.Append(at, iLast, iTitle - iLast);
					sb.Append(partWithValue(title, titleValue));
					iLast = iTitleEnd;
					if (iSrc < 10000) {
						sb.Append(at, iLast, iSrc - iLast);
						sb.Append(partWithValue(src, srcValue));
						iLast = iSrcEnd;
					}
				}
			} else if (iTitle < iSrc && iTitle < iAlt) {
				sb.Append(at, iLast, iTitle - iLast);
				sb.Append(partWithValue(title, titleValue));
				iLast = iTitleEnd;
				if (iSrc < iAlt) {
					sb.Append(at, iLast, iSrc - iLast);
					sb.Append(partWithValue(src, srcValue));
					iLast = iSrcEnd;
					if (iAlt < 10000) {
						sb.Append(at, iLast, iAlt - iLast);
						sb.Append(partWithValue(alt, altValue));
						iLast = iAltEnd;
					}
				} else if (iAlt < iSrc) {
					sb.Append(at, iLast, iAlt - iLast);
					sb.Append(partWithValue(alt, altValue));
					iLast = iAltEnd;
					if (iSrc < 10000) {
						sb.Append(at, iLast, iSrc - iLast);
						sb.Append(partWithValue(src, srcValue));
						iLast = iSrcEnd;
					}
				}
			}
			
			sb.Append(at, iLast, at.Length - iLast);
			return sb.ToString();
		}

		/// <summary>
		/// Keeps the text before the first '$', puts value in place of the token, then keeps the
		/// text from the first character CharOK rejects. Since values start as the extracted
		/// tokens, an attribute never given a value comes back unchanged.
		/// </summary>
		private string partWithValue(string part, string value) {
			char c;
			int removed = -1, i = -1;
			StringBuilder rc = new StringBuilder(100);
			if (value == null || part.IndexOf('$') == -1) return part;

			removed = i = part.IndexOf('$');
			rc.Append(part.Substring(0, removed));
			for (i ++; i < part.Length; i++) {
				c = part[i];
				if (!UniDnr.CharOK(c)) break;
			}
			rc.Append(value);
			rc.Append(part.Substring(i));
			return rc.ToString();
		}
		
		private string partWithValue(string part, string[] value) {
			char c;
			int removed = -1, i = -1;
			StringBuilder rc = new StringBuilder(100);
			if (value == null || part.IndexOf('$') == -1) return part;

			removed = i = part.IndexOf('$');
			rc.Append(part.Substring(0, removed));
			for (i ++; i < part.Length; i++) {
				c = part[i];
				if (!UniDnr.CharOK(c)) break;
			}
			rc.Append(value);
			rc.Append(part.Substring(i));
			return rc.ToString();
		}

	}
}
