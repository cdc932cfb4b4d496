  /*
   * Rewrites one markup tag so that $-variables in its href, id and name attributes are replaced
   * by values from a FenbezoReply record, and can also list those variables as return fields in an
   * outgoing query. The constructor cuts the tag out of the input and reads its attributes through
   * UniTag. toQuery adds each variable as a fenmero.RETFIELD entry to the FenbezoData query, and
   * ToString builds the substituted tag text. With bWml set, ToStringWML handles the "[$name]"
   * form instead, and a "$$" or "$(" start is stepped over when variables are located.
   */
  using System;
  using System.Collections;
  using System.Text;
  
  namespace obrenex
  {
	public class HREFTag
	{
		/// <summary>
		/// When true, ToString hands over to ToStringWML, and a '$' followed by '$' or '(' is
		/// stepped over when variables are located.
		/// </summary>
		private bool bWml;
		private bool timestamp=false;
		private String at;		// The actual href-tag 
		private String href;	// The actual HREF part of the tag ;
		private String id;	// The actual ID part of the tag ;
		private String name;	// The actual NAME part of the tag ;
		private int numpar;		// Number of parameteres in href
		/// <summary>
		/// Record number passed to FenbezoReply.findinRecord for every lookup; it is also the value
		/// written for $RECIX and the "(n)" added to the WML name.
		/// </summary>
		private int udataIndex = 0;
		/// <summary>
		/// First query entry that toQuery checks for duplicate return fields.
		/// </summary>
		private int iFromIx = 0;
		private FenbezoData UData;
		private FenbezoReply UReply;
		private static bool bDEBUG = false;
		
		public HREFTag(bool bWml, String s ,FenbezoData UData, FenbezoReply uReply, int index, int iFromIx)
			: this(bWml, s, UData, uReply, index, iFromIx, false) {}

		public HREFTag(bool bWml, String s ,FenbezoData UData, FenbezoReply uReply, int index, int iFromIx, bool timestamp)
		{
			// Only the text up to and including the first '>' is kept; if s has no '>', IndexOf
			// gives -1 and at becomes empty.
			this.at = s.Substring(0, s.IndexOf('>') + 1);
			this.bWml = bWml;
			this.timestamp = timestamp;
			this.UData = UData;
			this.UReply = uReply;
			this.udataIndex = index;
			this.iFromIx = iFromIx;

			this.href = readParameter(at, "href");
			this.id = readParameter(at, "id");
			this.name = readParameter(at, "name");
			// The appended space means the argument is never null. A trailing '$' still has a
			// character after it for the WML look-ahead, and a variable that runs to the end stops
			// on the space rather than '=', so it is counted.
			this.numpar = countParameter(this.href + " ");		// Increment with one so that tailing '\0'	
			this.numpar += countParameter(this.id + " ");
		}
		
		/// <summary>
		/// Returns the raw attribute value between UniTag's iStartData and iEndData, or null when
		/// the attribute is not found.
		/// </summary>
		private String readParameter(String tag, String key)
		{
			UniTag ut = new UniTag();
			if (ut.getPos(tag, key)) {
				return tag.Substring(ut.iStartData, ut.iEndData - ut.iStartData);
			}
			return null;
		}
		
		/// <summary>
		/// Counts variables that are read rather than assigned. After each '$' it scans until
		/// UniDnr.CharOK rejects a character, and it counts the variable only if that character is
		/// not '='.
		/// </summary>
		private int countParameter (String hreftag)
		{
			int cnt = 0;
			char c = '0';
			if (hreftag == null)
				return 0;

			// In WML mode "$$" moves to the second '$', and "$(" skips ahead to the next '$'.
			int k = hreftag.IndexOf ('$');
			if (bWml) {
				c = hreftag[k+1];
				if (c == '$')
					k++;
				else if (c == '(') 
					k = hreftag.IndexOf ('$', k+1);
			}
			if (k < 0)
				return 0;
				
			while (k >= 0) {
				k++;
				for ( ; k < hreftag.Length; k++) {
					c = hreftag[k];
					if (UniDnr.CharOK(c) != true)
						break;
				}
				if (c != '=')
					cnt++;
				
				k = hreftag.IndexOf ('$', k+1);
				if (bWml) {
					if (k >= 0 && k < hreftag.Length) {
						c = hreftag[k+1];
						if (c == '$')
							k++;
						else if (c == '(') 
							k = hreftag.IndexOf ('$', k+1);
					}
				}
			}
			return cnt;
		}
		
		/// <summary>
		/// True when href or id holds at least one counted variable, or when the name attribute
		/// contains '$'.
		/// </summary>
		public bool hasData()
		{
			if (numpar > 0 || (name != null && ! name.IndexOf("$").Equals(-1))){
				return true;
			} else 
				return false;
		}
		
		/// <summary>
		/// For each variable in href and then in id, builds "$" plus the characters up to a '$', a
		/// '.' or one that CharOK rejects. Unless that stop is '=', it adds the result as
		/// fenmero.RETFIELD through addParNoDuplDataFromIx, which skips a name already stored as a
		/// value from iFromIx onward.
		/// </summary>
		public void toQuery() {
			UniTag ut = new UniTag();
			String href = this.at;			/* Local copy of href */
			
			if (ut.getPos(href, "href")) {
				StringBuilder f;
				char c = '0';
				int index =this.href.IndexOf('$');
				if (bWml  &&  index >= 0) {
					c = this.href[index+1];
					if (c == '$')
						index++;
					else if (c == '(') 
						index = this.href.IndexOf('$', index+1);
				}
				if (index >= 0) {
					while (index >= 0) {
						f = new StringBuilder("$");
						index++; // Jump passed $
						for ( ; index < this.href.Length; index++) {
							c = this.href[index];
							if (! UniDnr.CharOK(c) ||  c == '$'  || c == '.') 
								break;
							
							f.Append(c);
						}
						if (c != '=')
							UData.addParNoDuplDataFromIx("fenmero.RETFIELD", f.ToString(), iFromIx);
						// The search restarts at the stop character, so a '$' that ended the
						// previous name starts the next one.
						index = this.href.IndexOf('$', index);
						if (bWml  &&  index >= 0) {
							c = this.href[index+1];
							if (c == '$')
								index++;
							else if (c == '(') 
								index = this.href.IndexOf('$', index+1);
						}
					}
				} 
			}
			if (ut.getPos(href, "id")) {
				StringBuilder f;
				char c = '0';
				int index = this.id.IndexOf('$');
				if (bWml  &&  index >= 0) {
					c = this.id[index+1];
					if (c == '$')
						index++;
					else if (c == '(') 
						index = this.id.IndexOf('$', index+1);
				}
				if (index >= 0) {
					while (index >= 0) {
						f = new StringBuilder("$");
						index++; // Jump passed $
						for ( ; index < this.id.Length; index++) {
							c = this.id[index];
							if (! UniDnr.CharOK(c) ||  c == '$'  || c == '.') 
								break;
							
							f.Append(c);
						}
						if (c != '=')
							UData.addParNoDuplDataFromIx("fenmero.RETFIELD", f.ToString(), iFromIx);
						index = this.id.IndexOf('$', index);
						if (bWml  &&  index >= 0) {
							c = this.id[index+1];
							if (c == '$')
								index++;
							else if (c == '(') 
								index = this.id.IndexOf('$', index+1);
						}
					}
				} 
			}
		}

		/** Convert back to O.K. HTML, substitute all $* for values. */
		public override String ToString()
		{
			// Each attribute is rewritten in turn, and getPos runs again on the already rewritten
			// actStr so that iStart and iEnd match the new text.
			if (bWml)
				return ToStringWML();
			UniTag ut = new UniTag();
			String actStr = this.at;			/* Local copy of href */
			String varStr;
			StringBuilder forClause;
			StringBuilder newStr = new StringBuilder(100);
			StringBuilder idStr = new StringBuilder(100);
			char c = '0';
			int anchor, dIx, prevIx, qIx;
			//Hanterar HREF-delen i taggen ---------------------------
			if (ut.getPos(actStr, "href")) {
				prevIx = 0;
				qIx = this.href.IndexOf ('?');
				dIx = anchor = this.href.IndexOf ('$');
				if (anchor >= 0) {
					// Copies the tag up to the start of the value, plus the opening quote; the
					// value is then rebuilt piece by piece.
					newStr.Append(actStr.Substring(0, ut.iStart));
					if (ut.bFnutt)
						newStr.Append("\"");

					while (anchor >= 0) {
						forClause = new StringBuilder("$");
						anchor++; // Jump passed '$'
						for ( ; anchor < this.href.Length; anchor++) {
							c = this.href[anchor];
							if (UniDnr.CharOK(c) != true || c == '$'  || c == '.') 
								break;
							forClause.Append(c);
						}
						newStr.Append(this.href.Substring(prevIx, dIx - prevIx));
						varStr = forClause.ToString();

						// $TIMESTAMP (in any case) becomes "tmst=" plus the current time of day,
						// and $RECIX becomes udataIndex, wherever either appears.
						if (varStr.ToUpper().Equals("$TIMESTAMP")) {
							DateTime dummy = DateTime.Now;
							newStr.Append("tmst=" + Convert.ToString(dummy.TimeOfDay));
						} else if (varStr.ToUpper().Equals("$RECIX")) {
							newStr.Append(Convert.ToString(this.udataIndex));
						}else if (qIx > 0 && anchor > qIx) {
							// $SELECT expands to the selection fields FenbezoReply finds for this
							// record, joined by '&', and a field equal to the previous one is
							// skipped.
							if (varStr.Equals("$SELECT")) {
								bool bAmpers = false; int nr = 0; String prev = "";
								while ((nr = UReply.thereIsASelectionField(nr+1, this.udataIndex)) > 0) {
									if (! prev.Equals(UReply.getSelectionField(nr))) {
										if (bAmpers)
											newStr.Append("&");
										newStr.Append(encodeSpecials(UReply.getSelectionField(nr)));
										prev = UReply.getSelectionField(nr);
										bAmpers = true;
									}
								}
								if (! bAmpers) // Remoce '=' if no selection field given.
									newStr.Length = newStr.Length - 1;
							}
							else if (varStr.Equals ("$VA"))
								newStr.Append (encodeSpecials (UReply.findinRecord (varStr, this.udataIndex)));
							else {
								// The variable name itself is kept as the parameter name, so
								// "?$CITY" becomes "?$CITY=" followed by the encoded record value.
								newStr.Append(varStr);
								if (c != '=') {
									newStr.Append('=');
									newStr.Append(encodeSpecials(UReply.findinRecord(varStr, udataIndex)));
								} else {
									// For "$a=$b" the second variable is read and written as "$a="
									// plus the value of $b. If the '=' is not followed by '$', the
									// '=' and the text after it are copied later as literal text.
									if (anchor + 1 < this.href.Length) {
										if (this.href[anchor+1] == '$') {
											anchor++;
											forClause = new StringBuilder("$");
											anchor++; // Jump passed '$'
											for ( ; anchor < this.href.Length; anchor++) {
												c = this.href[anchor];
												if (UniDnr.CharOK(c) != true || c == '$'  || c == '.') 
													break;
												forClause.Append(c);
											}
											varStr = forClause.ToString();
											newStr.Append('=');
											newStr.Append(encodeSpecials(UReply.findinRecord(varStr, udataIndex)));
										}
									}
								}
							}
						} else if (varStr.Equals ("$VA") && actStr.IndexOf ("Showsub") > 0) 
							newStr.Append (UReply.findinRecord (varStr, this.udataIndex));
						else {
							// Any other variable before the '?', and $VA except in a tag
							// containing "Showsub", is replaced by its encoded record value alone.
							newStr.Append(encodeSpecials(UReply.findinRecord(varStr, this.udataIndex)));
						}
						// prevIx marks where the next literal piece starts; anchor stands on the
						// character that ended the variable, so that character is kept.
						prevIx = anchor;
						dIx = anchor = this.href.IndexOf('$', anchor);
						if (bWml) {
							if (anchor >= 0) {
								c = this.href[anchor+1];
								if (c == '$')
									anchor++;
								else if (c == '(') 
									anchor = this.href.IndexOf('$', anchor+1);
							}
							dIx = anchor;
						}
					} // while(aIx...
					// Text after the last variable goes through encodeSpecials, and then the
					// closing quote and the rest of the tag after the value are restored.
					newStr.Append(encodeSpecials(this.href.Substring(prevIx)));
					if (ut.bFnutt)
						newStr.Append("\"");
					newStr.Append(actStr.Substring(ut.iEnd));
					actStr = newStr.ToString();
				}
			}

			//Handle ID-part of the tag ---------------------------
			if (ut.getPos(actStr, "id") && this.id != null) {
				// The id value gets the same substitution as href, except that $VA has no special
				// case.
				prevIx = 0;
				qIx = this.id.IndexOf ('?');
				dIx = anchor = this.id.IndexOf ('$');
				if (anchor >= 0) {
					idStr.Append(actStr.Substring(0, ut.iStart));
					if (ut.bFnutt)
						idStr.Append("\"");

					while (anchor >= 0) {
						forClause = new StringBuilder("$");
						anchor++; // Jump passed '$'
						for ( ; anchor < this.id.Length; anchor++) {
							c = this.id[anchor];
							if (UniDnr.CharOK(c) != true || c == '$' || c == '.') 
								break;
							forClause.Append(c);
						}
						idStr.Append(this.id.Substring(prevIx, dIx - prevIx));
						varStr = forClause.ToString();
						if (varStr.ToUpper().Equals("$TIMESTAMP")) {
							DateTime dummy = DateTime.Now;
							idStr.Append("tmst=" + Convert.ToString(dummy.TimeOfDay));
						} else if (varStr.ToUpper().Equals("$RECIX")) {
							idStr.Append(Convert.ToString(this.udataIndex));
						}else if (qIx > 0 && anchor > qIx) {
							if (varStr.Equals("$SELECT")) {
								bool bAmpers = false; int nr = 0; String prev = "";
								while ((nr = UReply.thereIsASelectionField(nr+1, this.udataIndex)) > 0) {
									if (! prev.Equals(UReply.getSelectionField(nr))) {
										if (bAmpers)
											idStr.Append("&");
										idStr.Append(encodeSpecials(UReply.getSelectionField(nr)));
										prev = UReply.getSelectionField(nr);
										bAmpers = true;
									}
								}
								if (! bAmpers) // Remoce '=' if no selection field given.
									idStr.Length = idStr.Length - 1;
							} else {
								idStr.Append(varStr);
								if (c != '=') {
									idStr.Append('=');
									idStr.Append(encodeSpecials(UReply.findinRecord(varStr, udataIndex)));
								} else {
									if (anchor + 1 < this.id.Length) {
										if (this.id[anchor+1] == '$') {
											anchor++;
											forClause = new StringBuilder("$");
											anchor++; // Jump passed '$'
											for ( ; anchor < this.id.Length; anchor++) {
												c = this.id[anchor];
												if (UniDnr.CharOK(c) != true || c == '$'  || c == '.') 
													break;
												forClause.Append(c);
											}
											varStr = forClause.ToString();
											idStr.Append('=');
											idStr.Append(encodeSpecials(UReply.findinRecord(varStr, udataIndex)));
										}
									}
								}
							}
						} else {
							idStr.Append(encodeSpecials(UReply.findinRecord(varStr, this.udataIndex)));
						}
						prevIx = anchor;
						dIx = anchor = this.id.IndexOf('$', anchor);
						if (bWml) {
							if (anchor >= 0) {
								c = this.id[anchor+1];
								if (c == '$')
									anchor++;
								else if (c == '(') 
									anchor = this.id.IndexOf('$', anchor+1);
							}
							dIx = anchor;
						}
					} // while(var...
					idStr.Append(encodeSpecials(this.id.Substring(prevIx)));
					if (ut.bFnutt)
						idStr.Append("\"");
					idStr.Append(actStr.Substring(ut.iEnd));
					actStr = idStr.ToString();
				}
			}

			//Handle NAME-part of the tag ---------------------------
			if (ut.getPos(actStr, "name") && this.name != null && ! this.name.Equals("")) {
				// In name, only the first "$RECIX" is replaced, by udataIndex; the 6 characters
				// skipped are the length of that marker.
				anchor = this.name.IndexOf("$RECIX");
				if (anchor >= 0) {
					StringBuilder nameStr = new StringBuilder(100);
					nameStr.Append(actStr.Substring(0, ut.iStart));
					if (ut.bFnutt)
						nameStr.Append("\"");
					nameStr.Append(this.name.Substring(0, anchor));
					nameStr.Append(Convert.ToString(this.udataIndex));
					nameStr.Append(this.name.Substring(anchor + 6));
					if (ut.bFnutt)
						nameStr.Append("\"");
					nameStr.Append(actStr.Substring(ut.iEnd));
					actStr = nameStr.ToString();
				}
			}
			return actStr;
		}
		
		/// <summary>
		/// Replaces each "[$var]" or "[$var:format]" with the record value. For udataIndex above 0
		/// it then rewrites name as name(index); for example "qty" for record 3 becomes "qty(3)",
		/// the form that FenbezoData.find(tag, index) looks for.
		/// </summary>
		public String ToStringWML() 
		{
			String actStr, tmpValue;
			
			StringBuilder newStr = new StringBuilder(this.at.Length + 80);
			int pos1, pos2 = 0;
			int apos = this.at.IndexOf ("[$");
			while (apos >= 0) {
				newStr.Append (at.Substring(pos2, apos - pos2));
				pos1 = this.at.IndexOf ("]", apos);
				actStr= this.at.Substring (apos+1, pos1 - apos - 1);
				if (actStr.Equals("$TIMESTAMP")) {
					DateTime dummy = DateTime.Now;
					newStr.Append("tmst=" + Convert.ToString(dummy.TimeOfDay));
				}

				int indx1;
				if ((indx1 = actStr.IndexOf (":")) != -1) {
					int indx2 = indx1;
					ArrayList formats = new ArrayList(4);
					// Splits the format after ':' into pieces of one character followed by its
					// digits and dots. "$AMT:d10.2x" gives "d10.2" and "x", which are passed to
					// formatVariable together with the value of "$AMT".
					for (int j = indx2+1; j < actStr.Length; j++) {
						if (j < actStr.Length-1) {
							if (Char.IsDigit (actStr[j+1]) || actStr[j+1] == '.') {
								continue;
							} 
						}
						formats.Add (actStr.Substring(indx2+1, j - indx2));
						indx2 = j;
					}
					tmpValue = UReply.formatVariable(UReply.findinRecord(actStr.Substring(0, indx1), udataIndex), formats);
				} else {
					tmpValue= UReply.findinRecord(actStr, udataIndex);
				}

				if (tmpValue != null) {
					newStr.Append (tmpValue);
				}
				// Copying resumes after ']', so the bracketed text itself never reaches the
				// output.
				pos2 = pos1+1;
				apos = this.at.IndexOf("[$", pos1);
			}
			newStr.Append(this.at.Substring(pos2));
			if (udataIndex > 0) {
				UniTag ut = new UniTag();
				actStr = newStr.ToString();
				if (ut.getPos(actStr, "name")) {
					newStr = new StringBuilder(actStr.Length + 5);
					newStr.Append(actStr.Substring(0, ut.iStart));
					if (ut.bFnutt)
						newStr.Append("\"");
					newStr.Append(this.name);
					newStr.Append("(");
					newStr.Append(udataIndex);
					newStr.Append(")");
					if (ut.bFnutt)
						newStr.Append("\"");
					newStr.Append(actStr.Substring(ut.iEnd));
				}
			}
			
			return newStr.ToString();
		}
		
		/// <summary>
		/// Percent-encodes spaces, '+' and the listed accented letters using their ISO-8859-1 byte
		/// values, so "å b" becomes "%E5%20b"; every other character is copied unchanged.
		/// </summary>
		public static String encodeSpecials (String inString)
		{
			StringBuilder retStrBuff = new StringBuilder();
			char c;

			for (int i = 0; i < inString.Length; i++) {
				c = inString[i];
				switch (c) {
					case 'å':
						retStrBuff.Append ("%E5");
						break;
					case 'ä':
						retStrBuff.Append ("%E4");
						break;
					case 'Å':
						retStrBuff.Append ("%C5");
						break;
					case 'Ä':
						retStrBuff.Append ("%C4");
						break;
					case 'Ö':
						retStrBuff.Append ("%D6");
						break;
					case 'É':
						retStrBuff.Append ("%C9");
						break;
					case 'ö':
						retStrBuff.Append ("%F6");
						break;
					case 'é':
						retStrBuff.Append ("%E9");
						break;
					case '+':
						retStrBuff.Append ("%2B");
						break;
					case ' ':
						retStrBuff.Append ("%20");
						break;
					default:
						retStrBuff.Append (c);
						break;
				}
			}
			return retStrBuff.ToString();
		}
	}
}
