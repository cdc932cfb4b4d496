/*
 * Evaluates the condition of an IF, ELIF or ELSE tag and records whether the text it guards should
 * be used. A constructor cuts the tag text at the first '>' and reads its name, op and value
 * attributes. It looks the named field up in a reply record, a query or the session and compares
 * it through Expression. Conditions joined by '||' or '&&' are read one after another from
 * advancing start positions. ELIFTag and ELSETag must then be called on the same instance in tag
 * order, because they read the bIfOk and bIfDo values left by the earlier steps. UseSection and
 * SkipSection report the outcome.
 */
using System;
using System.Web;

namespace obrenex
{
	using System.Collections;

	/// <summary>
	///
	/// Sef referencing.
	///
	/// For US tag and extensions.
	///
	/// </summary>
	public class IFTag
	{
		/// <summary>
		/// Operator codes returned by OpNum and switched on in Expression and Expression881; no
		/// operator maps to 13.
		/// </summary>
		public const int EQUAL = 0;
		public const int NOT_EQUAL = 1;
		public const int GREATER = 2;
		public const int LESS = 3;
		public const int GREATER_OR_EQUAL = 4;
		public const int LESS_OR_EQUAL = 5;
		public const int STARTS_WITH = 6;
		public const int ENDS_WITH = 7;
		public const int CONTAINS = 8;
		public const int EMPTY = 9;
		public const int NOT_EMPTY = 10;
		public const int EVEN = 11;
		public const int ODD = 12;
		public const int CONTAINS_PLUS = 14;
		public const int WILDCARD = 15;
		public const int EVEN_DIV = 16;

		private const bool bDEBUG = false;

		/// <summary>
		/// Hold the last condition read; in the OR and AND forms they are overwritten by each
		/// condition in turn.
		/// </summary>
		private string name;
		private string op;
		private string value;

		// these are added if there are more then one condition
		public bool isOR;
		/// <summary>
		/// isOR is set when '||' appears after the first character of the tag text. isAND is set
		/// when '&amp;&amp;' does and no such '||' exists, so at most one of the two is true.
		/// </summary>
		public bool isAND;


		/// <summary>
		/// Both lists are allocated only in the OR and AND forms and get one entry per condition
		/// read, so they stay null for a single condition; isSrcDatafield and isValueDatafield scan
		/// them.
		/// </summary>
		public ArrayList vName; // en lista av namnen som kan jämföras eller finnas i kedjan
		public ArrayList vValue; // en lista av motsvarande tecken

		// detta är justerad värdet på IF satsen, dvs det kan upphävas av en else-sats
		private bool bIfDo;
		// detta är det ursprungliga värde IF satsen hade
		private bool bIfOk;
		/// <summary>
		/// Set only on the FenbezoData paths; together with m_isS_P being false it makes ELSETag
		/// and ELIFTag turn their sections on.
		/// </summary>
		private bool m_isScanPage;
		public bool m_inQuery;

		// added to or/and -query for extra parameter to compare with well
		private bool m_isS_P;

		/// <summary>
		/// Evaluates against a reply record: a name starting with "sess." is read from the session,
		/// "index" and "count" (any case) become iSeq and iCount, and any other name is looked up
		/// through Reply.findinRecord for row iSeq. bIfOkOneLevelUp false means the enclosing
		/// section is not used, so nothing is compared.
		/// </summary>
		public IFTag(string s, FenbezoReply Reply, int iSeq, int iCount, bool bIfOkOneLevelUp, HttpContext sess)
		{

			int index, index2;
			string myString;
			int iLoops = 0;

			// s must contain '>'; if IndexOf returned -1, Substring would throw. Only the text
			// before the first '>' is searched for attributes.
			myString = s.Substring(0, s.IndexOf('>'));
			string FindValue = "";
			index = myString.IndexOf("||");
			index2 = myString.IndexOf("&&");
			int i;
			int StartPos = 0;

			// The test is index > 0, not >= 0, so a '||' at the very start does not make an OR
			// tag.
			if (index > 0) // there is a 'or' within the tag
			{
				isOR = true;
				i = index;

				vName = new ArrayList(5);
				vValue = new ArrayList(5);
				// i keeps the old separator position until no further '||' is found; then it is
				// set to the length, so the current condition is the last one read. For "a || b",
				// the first pass reads a from 0, the second reads b from just after '||' and ends
				// the loop.
				while (i < myString.Length)
				{
					if (index < 0)
					{
						i = myString.Length;
					}
					else
					{
						i = index;
					}
					name = readParameterIx(myString, "name", StartPos);
					op = readParameterIx(myString, "op", StartPos);
					value = readParameterIx(myString, "value", StartPos);
					// An op such as "greater_s&p" is cut back to "greater" at its last underscore,
					// and the flag is raised for the rest of the tag.
					if (op != null && op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if


					// "sess.user" reads session key "user". A missing entry leaves FindValue at
					// its earlier value: empty for the first condition, or the previous
					// condition's field in the OR and AND forms.
					if (name.StartsWith("sess."))
					{
						String lkp;
						lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
						if (lkp != null) FindValue = lkp;
					}
					else if (name.ToLower().Equals("index"))
					{
						FindValue = Convert.ToString(iSeq);
					}
					else if (name.ToLower().Equals("count"))
					{
						FindValue = Convert.ToString(iCount);
					}
					else
					{
						FindValue = Reply.findinRecord(name, iSeq);
					}
					vName.Add(name);
					vValue.Add(value);
					// Setting bIfOk true while bIfDo is false keeps later ELIF and ELSE sections
					// of this tag off as well, since ELIFTag skips when bIfOk is set and ELSETag
					// gives !bIfOk.
					if (!bIfOkOneLevelUp)
					{
						bIfDo = false;
						bIfOk = true;
						return;
					}
					// OR short-circuit: once a condition is true, the next pass reads one more
					// condition into the lists and then breaks without evaluating it.
					if (!bIfDo)
					{
						bIfDo = bIfOk = Expression(FindValue, op, value);
						iLoops++;
						// StartPos moves past the two separator characters, so readParameterIx
						// searches only the next condition's attributes.
						StartPos = index + 2;
						index = myString.IndexOf("||", index + 2);
					}
					else
					{
						break;
					} // if
				}  // while
				return;
			} // if 'or' in s
			else if (index2 > 0)
			{
				isAND = true;
				i = index2;

				vName = new ArrayList(5);
				vValue = new ArrayList(5);
				bIfDo = true;

				while (i < myString.Length)
				{
					if (index2 < 0)
					{
						i = myString.Length;
					}
					else
					{
						i = index2;
					}
					name = readParameterIx(myString, "name", StartPos);
					op = readParameterIx(myString, "op", StartPos);
					value = readParameterIx(myString, "value", StartPos);
					if (op != null && op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if

					if (name.StartsWith("sess."))
					{
						String lkp;
						lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
						if (lkp != null) FindValue = lkp;
					}
					else if (name.ToLower().Equals("index"))
					{
						FindValue = Convert.ToString(iSeq);
					}
					else if (name.ToLower().Equals("count"))
					{
						FindValue = Convert.ToString(iCount);
					}
					else
					{
						FindValue = Reply.findinRecord(name, iSeq);
					}
					vName.Add(name);
					vValue.Add(value);

					if (!bIfOkOneLevelUp)
					{
						bIfDo = false;
						bIfOk = true;
						return;
					}
					// Every AND condition is evaluated in order; the first false one returns with
					// bIfDo and bIfOk both false, and if all pass both remain true.
					bIfDo = bIfOk = Expression(FindValue, op, value);
					if (!bIfDo)
					{
						return;
					}
					else
					{
						iLoops++;
						StartPos = index2 + 2;
						index2 = myString.IndexOf("&&", index2 + 2);
					} // if
				} // while
				return;
			}
			else
			{
				name = readParameter(myString, "name");
				op = readParameter(myString, "op");
				if (op.EndsWith("_s&p"))
				{
					op = op.Substring(0, op.LastIndexOf("_"));
					m_isS_P = true;
				} // if
				value = readParameter(myString, "value");

				if (name.StartsWith("sess."))
				{
					String lkp;
					lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
					if (lkp != null) FindValue = lkp;
				}
				else if (name.ToLower().Equals("index"))
				{
					FindValue = Convert.ToString(iSeq);
				}
				else if (name.ToLower().Equals("count"))
				{
					FindValue = Convert.ToString(iCount);
				}
				else
				{
					FindValue = Reply.findinRecord(name, iSeq);
				}
				if (!bIfOkOneLevelUp)
				{
					bIfDo = false;
					bIfOk = true;
					return;
				}

				// Only a single condition whose trimmed name is exactly "$881" goes through
				// Expression881; OR and AND forms always use Expression.
				if (name.Trim() == "$881")
				{
					// fixa 'valid sektorer'
					bIfDo = bIfOk = Expression881(FindValue, op, value);
				}
				else
				{
					bIfDo = bIfOk = Expression(FindValue, op, value);

				}
				return;
			} // if and /or
		}


		/// <summary>
		/// Query-based evaluation sets m_isScanPage. A condition is compared only when its op
		/// carries the "_s&amp;p" suffix. Otherwise the section is marked used and the method
		/// returns at once, so plain conditions never filter here. Field values come from the
		/// session or Query.find; "index" and "count" get no special meaning.
		/// </summary>
		public IFTag(string s, FenbezoData Query, bool bIfOkOneLevelUp, HttpContext sess)
		{

			int index, index2;
			string myString;
			int iLoops = 0;

			myString = s.Substring(0, s.IndexOf('>'));
			string FindValue = "";
			m_isScanPage = true;			// Released Sept 05
			index = myString.IndexOf("||");
			index2 = myString.IndexOf("&&");
			int i;
			int StartPos = 0;
			if (index > 0) // there is a 'or' within the tag
			{
				isOR = true;
				i = index;
				vName = new ArrayList(5);
				vValue = new ArrayList(5);
				while (i < myString.Length)
				{
					if (index < 0)
					{
						i = myString.Length;
					}
					else
					{
						i = index;
					}
					name = readParameterIx(myString, "name", StartPos);
					op = readParameterIx(myString, "op", StartPos);
					if (op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if

					// m_isS_P is never cleared inside the loop, so once a condition has the
					// suffix, later conditions in the same tag are evaluated too.
					if (m_isS_P)
					{
						value = readParameterIx(myString, "value", StartPos);
						if (name.StartsWith("sess."))
						{
							String lkp;
							lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
							if (lkp != null) FindValue = lkp;
						}
						else
						{
							FindValue = Query.find(name);
						}
						vName.Add(name);
						vValue.Add(value);

						if (!bIfOkOneLevelUp)
						{
							bIfDo = false;
							bIfOk = true;
							return;
						}
						if (!bIfDo)
						{
							bIfDo = bIfOk = Expression(FindValue, op, value);
						}
						else
						{
							break;
						}
					}
					else
					{
						// A plain condition makes both flags true, so ELSE and ELIF see a matched
						// IF.
						bIfDo = bIfOk = true;
						return;
					} // if
					iLoops++;
					StartPos = index + 2;
					index = myString.IndexOf("||", index + 2);
				}  // while
				return;
			} // if 'or' in s
			else if (index2 > 0)
			{
				isAND = true;
				i = index2;
				vName = new ArrayList(5);
				vValue = new ArrayList(5);
				bIfDo = true;

				while (i < myString.Length)
				{
					if (index2 < 0)
					{
						i = myString.Length;
					}
					else
					{
						i = index2;
					}
					name = readParameterIx(myString, "name", StartPos);
					op = readParameterIx(myString, "op", StartPos);
					if (op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if

					if (m_isS_P)
					{
						value = readParameterIx(myString, "value", StartPos);

						if (name.StartsWith("sess."))
						{
							String lkp;
							lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
							if (lkp != null) FindValue = lkp;
						}
						else
						{
							FindValue = Query.find(name);
						}
						vName.Add(name);
						vValue.Add(value);
						if (!bIfOkOneLevelUp)
						{
							bIfDo = false;
							bIfOk = true;
							return;
						}
						// Same AND rule as the reply path: the first false condition stops
						// evaluation with both flags false.
						bIfDo = bIfOk = Expression(FindValue, op, value);
						if (!bIfDo)
						{
							return;
						}
					}
					else
					{
						bIfDo = bIfOk =true;
						return;
					} // if
					iLoops++;
					StartPos = index2 + 2;
					index2 = myString.IndexOf("&&", index2 + 2);
				} // while
				return;
			}
			else
			{
				name = readParameter(myString, "name");
				op = readParameter(myString, "op");
				if (op.EndsWith("_s&p"))
				{
					op = op.Substring(0, op.LastIndexOf("_"));
					m_isS_P = true;
				} // if

				// Single-condition form: the value attribute is read only when the suffix is
				// present.
				if (m_isS_P)
				{
					value = readParameter(myString, "value");

					if (name.StartsWith("sess."))
					{
						String lkp;
						lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
						if (lkp != null) FindValue = lkp;
					}
					else
					{
						FindValue = Query.find(name);
					}
					if (!bIfOkOneLevelUp)
					{
						bIfDo = false;
						bIfOk = true;
						return;
					}
					bIfDo = bIfOk = Expression(FindValue, op, value);
					return;
				}
				else
				{
					bIfDo = bIfOk = true;
					return;
				} // if and
			}
		}

		// Constructor for while, de som inte har någon föräldrar behållare
		public IFTag(string s)
		{
			string myString;
			// Only the name is read; no condition is evaluated, so bIfDo keeps its default false
			// and UseSection returns false unless ELSETag or ELIFTag changes it.
			myString = s.Substring(0, s.IndexOf('>'));
			name = readParameter(myString, "name");
		}

		// det här beror på vart ELIFTag har hamnat en regel skall bara testas en gång
		// om någon tidigare varit true iaf ändrats det - 15/8 -02
		public void ELIFTag(string s, FenbezoReply Reply, int iSeq, int iCount, HttpContext sess)
		{
			string myString;

			int index, index2;
			int iLoops = 0;

			myString = s.Substring(0, s.IndexOf('>'));
			string FindValue = "";
			int i;
			int StartPos = 0;
			// bIfOk true means the IF or an earlier ELIF matched, or the enclosing section was
			// off. Either way this branch is skipped without being evaluated. Unlike the
			// constructor, there is no enclosing-level argument here, so that rule reaches this
			// method only through bIfOk.
			if (!bIfOk)
			{
				index = myString.IndexOf("||");
				index2 = myString.IndexOf("&&");
				if (index > 0) // there is a 'or' within the tag
				{
					isOR = true;
					i = index;
					vName = new ArrayList(5);
					vValue = new ArrayList(5);
					while (i < myString.Length)
					{
						if (index < 0)
						{
							i = myString.Length;
						}
						else
						{
							i = index;
						}
						name = readParameterIx(myString, "name", StartPos);
						op = readParameterIx(myString, "op", StartPos);
						value = readParameterIx(myString, "value", StartPos);
						if (op != null && op.EndsWith("_s&p"))
						{
							op = op.Substring(0, op.LastIndexOf("_"));
							m_isS_P = true;
						} // if

						if (name.StartsWith("sess."))
						{
							String lkp;
							lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
							if (lkp != null) FindValue = lkp;
						}
						else if (name.ToLower().Equals("index"))
						{
							FindValue = Convert.ToString(iSeq);
						}
						else if (name.ToLower().Equals("count"))
						{
							FindValue = Convert.ToString(iCount);
						}
						else
						{
							FindValue = Reply.findinRecord(name, iSeq);
						}
						vName.Add(name);
						vValue.Add(value);
						// This relies on bIfDo being false on entry, which holds after the earlier
						// branch set both flags false. If ELSETag ran in between, bIfDo could be
						// true and the loop would break without evaluating.
						if (!bIfDo)
						{
							bIfDo = bIfOk = Expression(FindValue, op, value);
							iLoops++;
							StartPos = index + 2;
							index = myString.IndexOf("||", index + 2);
						}
						else
						{
							break;
						} // if
					}  // while
					return;
				} // if 'or' in s
				else if (index2 > 0)
				{
					isAND = true;
					i = index2;
					vName = new ArrayList(5);
					vValue = new ArrayList(5);
					bIfDo = true;

					while (i < myString.Length)
					{
						if (index2 < 0)
						{
							i = myString.Length;
						}
						else
						{
							i = index2;
						}
						name = readParameterIx(myString, "name", StartPos);
						op = readParameterIx(myString, "op", StartPos);
						value = readParameterIx(myString, "value", StartPos);
						if (op != null && op.EndsWith("_s&p"))
						{
							op = op.Substring(0, op.LastIndexOf("_"));
							m_isS_P = true;
						} // if

						if (name.StartsWith("sess."))
						{
							String lkp;
							lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
							if (lkp != null) FindValue = lkp;
						}
						else if (name.ToLower().Equals("index"))
						{
							FindValue = Convert.ToString(iSeq);
						}
						else if (name.ToLower().Equals("count"))
						{
							FindValue = Convert.ToString(iCount);
						}
						else
						{
							FindValue = Reply.findinRecord(name, iSeq);
						}
						vName.Add(name);
						vValue.Add(value);
						// When this ELIF succeeds, bIfOk becomes true, so any later ELIF or ELSE
						// on the instance is skipped.
						bIfDo = bIfOk = Expression(FindValue, op, value);
						if (!bIfDo)
						{
							return;
						}
						else
						{
							iLoops++;
							StartPos = index2 + 2;
							index2 = myString.IndexOf("&&", index2 + 2);
						} // if
					} // while
					return;
				}
				else
				{
					name = readParameter(myString, "name");
					op = readParameter(myString, "op");
					if (op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if
					value = readParameter(myString, "value");
					if (name.StartsWith("sess."))
					{
						String lkp;
						lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
						if (lkp != null) FindValue = lkp;
					}
					else if (name.ToLower().Equals("index"))
					{
						FindValue = Convert.ToString(iSeq);
					}
					else if (name.ToLower().Equals("count"))
					{
						FindValue = Convert.ToString(iCount);
					}
					else
					{
						FindValue = Reply.findinRecord(name, iSeq);
					}
					// Unlike the constructor, this single-condition form has no "$881" special
					// case and always uses Expression.
					bIfDo = bIfOk = Expression(FindValue, op, value);
					return;
				} // if and /or
			} // if iable !bIfOk
			else
			{
				bIfDo = false;
				return;
			}
		} // if

		// maybe a problem with this new version - might be starting something not ending
		// 1095 - yes it is when there are ELIF in the code
		public void ELIFTag(string s, FenbezoData Query, HttpContext sess)
		{
			string myString;

			int index, index2;
			int iLoops = 0;

			myString = s.Substring(0, s.IndexOf('>'));
			string FindValue = "";
			m_isScanPage = true;				// Released Sept 05
			int i;
			int StartPos = 0;
			if (!bIfOk) // only if there was no "IF" that was true a "ELIFTag" is called
			{
				index = myString.IndexOf("||");
				index2 = myString.IndexOf("&&");

				if (index > 0) // there is a 'or' within the tag
				{
					isOR = true;
					i = index;
					vName = new ArrayList(5);
					vValue = new ArrayList(5);
					while (i < myString.Length)
					{
						if (index < 0)
						{
							i = myString.Length;
						}
						else
						{
							i = index;
						}
						name = readParameterIx(myString, "name", StartPos);
						op = readParameterIx(myString, "op", StartPos);
						if (op.EndsWith("_s&p"))
						{
							op = op.Substring(0, op.LastIndexOf("_"));
							m_isS_P = true;
						} // if
						// As in the Query constructor, only suffixed conditions are compared; a
						// plain one turns the section on.
						if (m_isS_P)
						{
							value = readParameterIx(myString, "value", StartPos);

							if (name.StartsWith("sess."))
							{
								String lkp;
								lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
								if (lkp != null) FindValue = lkp;
							}
							else
							{
								FindValue = Query.find(name);
							}
							vName.Add(name);
							vValue.Add(value);
							if (!bIfDo)
							{
								bIfDo = bIfOk = Expression(FindValue, op, value);
							}
							else
							{
								break;
							} // if
						}
						else
						{
							bIfDo = bIfOk = true;
							return;
						}
						iLoops++;
						StartPos = index + 2;
						index = myString.IndexOf("||", index + 2);
					}  // while
					return;
				} // if 'or' in s
				else if (index2 > 0)
				{
					isAND = true;
					i = index2;
					vName = new ArrayList(5);
					vValue = new ArrayList(5);
					bIfDo = true;
					while (i < myString.Length)
					{
						if (index2 < 0)
						{
							i = myString.Length;
						}
						else
						{
							i = index2;
						}
						name = readParameterIx(myString, "name", StartPos);
						op = readParameterIx(myString, "op", StartPos);
						if (op.EndsWith("_s&p"))
						{
							op = op.Substring(0, op.LastIndexOf("_"));
							m_isS_P = true;
						} // if
						if (m_isS_P)
						{
							value = readParameterIx(myString, "value", StartPos);
							if (name.StartsWith("sess."))
							{
								String lkp;
								lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
								if (lkp != null) FindValue = lkp;
							}
							else
							{
								FindValue = Query.find(name);
							}
							vName.Add(name);
							vValue.Add(value);
							bIfDo = bIfOk = Expression(FindValue, op, value);
							if (!bIfDo)
							{
								return;
							}
						}
						else
						{
							bIfDo = bIfOk = true;
							return;
						}
						iLoops++;
						StartPos = index2 + 2;
						index2 = myString.IndexOf("&&", index2 + 2);
					} // while
					return;
				}
				else
				{
					name = readParameter(myString, "name");
					op = readParameter(myString, "op");
					if (op.EndsWith("_s&p"))
					{
						op = op.Substring(0, op.LastIndexOf("_"));
						m_isS_P = true;
					} // if

					if (m_isS_P)
					{
						value = readParameter(myString, "value");
						if (name.StartsWith("sess."))
						{
							String lkp;
							lkp = (String)sess.Session[name.Substring(5, name.Length-5)];
							if (lkp != null) FindValue = lkp;
						}
						else
						{
							FindValue = Query.find(name);
						}
						bIfDo = bIfOk = Expression(FindValue, op, value);
						return;
					}
					else
					{
						bIfDo = bIfOk = true;
						return;
					} // if and /or
				}
			} // end of if !bIfOk
			else
			{
				// After a matched branch, a suffixed tag turns this section off. A plain tag on a
				// scan page keeps it on, so every branch of a plain condition is output.
				if (m_isS_P)
				{
					bIfDo = false;
				}
				else
				{
					bIfDo = true;
				} // if
				return;
			}
		} // if

		// I think that this one will also test an IF that has been ok before???
		// Yes I think there was an error here - should not !bIfDo be !bIfOk
		public void ELSETag()
		{
			// On a scan page with no suffixed condition the ELSE section is always used. Otherwise
			// it is used only when no earlier branch set bIfOk. Because bIfOk is set when the
			// enclosing section is off, the ELSE also stays off in that case.
			if (m_isScanPage && !m_isS_P)
			{
				bIfDo = true;
			}
			else
			{
				bIfDo = !bIfOk;
			} // if
		} // if

		// Read parameters in tag
		private string readParameter(string tag, string key)
		{
			// UniTag.getPos reports the data span for key. The text between iStartData and
			// iEndData is returned, or null when the key is absent. The single-condition paths
			// call op.EndsWith on the result, so op is expected to be present there.
			UniTag Tag = new UniTag();

			if (Tag.getPos(tag, key))
			{
				return tag.Substring(Tag.iStartData, (Tag.iEndData) - (Tag.iStartData));
			}
			else
			{
				return null;
			}
		}

		private string readParameterIx(string tag, string key, int startix)
		{
			// Passing startix lets each OR or AND condition read its own attributes instead of the
			// first occurrence in the tag.
			UniTag Tag = new UniTag();

			if (Tag.getPos(tag, key, startix))
			{
				return tag.Substring(Tag.iStartData, (Tag.iEndData) - (Tag.iStartData));
			}
			else
			{
				return null;
			}
		}


		// Return status true == use data between <IF> and </IF>, og false ==skip
		public bool UseSection()
		{
			// True means the text between this tag and its end tag should be used; bIfDo is the
			// adjusted flag that ELIFTag and ELSETag rewrite.
			return bIfDo;
		}

		public bool SkipSection()
		{
			return !bIfDo;
		}

		// Examine datafield source. Datafields are always expressed within parenthesis.
		public bool isSrcDatafield()
		{
			String sTest;

			// In the OR and AND forms the result comes only from the list: true if any collected
			// name contains '$' anywhere, for example "$881". The name field is checked only for a
			// single condition or when the list is null.
			if (isOR || isAND)
			{
				if (vName != null)
				{
					for (int iX = 0; iX < vName.Count; iX++)
					{
						sTest = (String)vName[iX];
						if (sTest != null)
						{
							if (sTest.IndexOf('$') >= 0)
							{
								return true;
							} // if
						} // if
					} // for
					return false;
				} // if
			} // if
			if (name == null)
			{
				return false;
			}
			else
			{
				if (name.IndexOf('$') >= 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}

		}


		// Examine datafield value.  Datafields are always expressed within parenthesis.

		public bool isValueDatafield()
		{
			string sTest;
			// For values the '$' must be the first character, unlike names, where any position
			// counts. Null and empty entries are skipped.
			if (isOR || isAND)
			{
				if (vValue != null)
				{
					for (int iX = 0; iX < vValue.Count; iX++)
					{
						sTest = (string)vValue[iX];
						if (sTest != null && sTest.Length > 0)
						{
							if (sTest[0] == '$')
							{
								return true;
							} // if
						} // if
					} // for
					return false;
				} // if
			} // if
			if (value == null || value.Length == 0)
			{
				return false;
			}
			else
			{
				if (value[0] == '$')
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		// Get value datafield (as it has been expressed)

		public string valueDataField()
		{
			// A single raw attribute is meaningful only for a single condition, so both accessors
			// return null for OR and AND tags.
			if (!(isOR || isAND))
			{
				return value;
			}
			else
			{
				return null;
			}
		}


		// Get value datafield (as it has been expressed)
		public string srcDataField()
		{

			if (!(isOR || isAND))
			{
				return name;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Matching ignores case. Only the spellings listed map to their codes; "equal", an unknown
		/// op such as "evendiv", or a missing suffix all fall back to EQUAL.
		/// </summary>
		public int OpNum(string Op)
		{
			if (Op.ToLower().Equals("not_equal"))
			{
				return NOT_EQUAL;
			}
			else if (Op.ToLower().Equals("greater"))
			{
				return GREATER;
			}
			else if (Op.ToLower().Equals("less"))
			{
				return LESS;
			}
			else if (Op.ToLower().Equals("greater_or_equal"))
			{
				return GREATER_OR_EQUAL;
			}
			else if (Op.ToLower().Equals("less_or_equal"))
			{
				return LESS_OR_EQUAL;
			}
			else if (Op.ToLower().Equals("startswith"))
			{
				return STARTS_WITH;
			}
			else if (Op.ToLower().Equals("endswith"))
			{
				return ENDS_WITH;
			}
			else if (Op.ToLower().Equals("contains"))
			{
				return CONTAINS;
			}
			else if (Op.ToLower().Equals("contains_plus"))
			{
				return CONTAINS_PLUS;
			}
			else if (Op.ToLower().Equals("wildcard"))
			{
				return WILDCARD;
			}
			else if (Op.ToLower().Equals("empty"))
			{
				return EMPTY;
			}
			else if (Op.ToLower().Equals("not_empty"))
			{
				return NOT_EMPTY;
			}
			else if (Op.ToLower().Equals("even"))
			{
				return EVEN;
			}
			else if (Op.ToLower().Equals("odd"))
			{
				return ODD;
			}
			else if (Op.ToLower().Equals("even_div"))
			{
				return EVEN_DIV;
			}
			else
			{
				return EQUAL;
			}
		}

		/// <summary>
		/// Val1 is the looked-up field and ValCompareTo the tag's value attribute. Text comparisons
		/// lowercase both sides first.
		/// </summary>
		public bool Expression(string Val1, string op, string ValCompareTo)
		{
			int opnum = OpNum(op);
			bool tmpRes;
			// 091108 needed for <if name="" op="evendiv" -value="2">
			int temp1;

			switch (opnum)
			{
				case IFTag.EQUAL:
					return (Val1.ToLower().Equals(ValCompareTo.ToLower()));
				case IFTag.NOT_EQUAL:
					return (!Val1.ToLower().Equals(ValCompareTo.ToLower()));
				case IFTag.GREATER:
					// An empty compare value skips number parsing and uses an ordinal-style string
					// comparison of the lowercased texts.
					if (!ValCompareTo.Equals(""))
					{
						// A '.' in the compare value selects double parsing of both sides, for
						// example "2.5" against "10" gives 10 > 2.5. If either side fails to
						// parse, the lowercased strings are compared instead.
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) > 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
							} // try
						}
						else
						{
							// Without a '.', both sides are parsed as Int32. "10" against "9" is
							// true as numbers, while the string fallback would give false because
							// '1' sorts before '9'. A value such as "abc" throws and falls back to
							// strings.
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) > 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
					}
					return tmpRes;
				case IFTag.LESS:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) < 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) < 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
					}
					return tmpRes;
				case IFTag.GREATER_OR_EQUAL:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) >= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) >= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
					}
					return tmpRes;
				case IFTag.LESS_OR_EQUAL:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) <= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) <= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
					}
					return tmpRes;
				case IFTag.STARTS_WITH:
					return (Val1.ToLower()).StartsWith(ValCompareTo.ToLower());
				case IFTag.ENDS_WITH:
					return (Val1.ToLower()).EndsWith(ValCompareTo.ToLower());
				case IFTag.CONTAINS:
					return (Val1.ToLower()).IndexOf(ValCompareTo.ToLower()) >= 0;
				// Only an exact empty string counts as empty; " " is not empty.
				case IFTag.EMPTY:
					return Val1.Equals("");
				case IFTag.NOT_EMPTY:
					return !Val1.Equals("");
				// A field that is not an integer is treated as 0, so "abc" tests as EVEN and not
				// ODD. A negative odd number such as -3 gives -1 from %, so it still tests ODD.
				case IFTag.EVEN:
					try
					{
						temp1 = System.Convert.ToInt32(Val1);
					} // try
					catch (System.Exception)
					{
						temp1 = 0;
					} // try
					return ((temp1 % 2) == 0);
				case IFTag.ODD:
					try
					{
						temp1 = System.Convert.ToInt32(Val1);
					} // try
					catch (System.Exception)
					{
						temp1 = 0;
					} // try
					return ((temp1 % 2) != 0);
				case IFTag.WILDCARD:
					return wildcard(Val1.ToLower(), (ValCompareTo.ToLower()));
				case IFTag.CONTAINS_PLUS:
					return advanced(Val1.ToLower(), (ValCompareTo.ToLower()));
				// "12" with "4" is true and "7" with "2" is false. A zero divisor or a non-integer
				// side throws and yields false.
				case IFTag.EVEN_DIV:
					try
					{
						tmpRes = (System.Convert.ToInt32(Val1)) % (System.Convert.ToInt32(ValCompareTo)) == 0;
					}
					catch (Exception)
					{
						tmpRes = false;
					}
					// Only EVEN_DIV leaves the switch through break; it then returns tmpRes after
					// the switch.
					break;
				default:
					return false;
			}
			return tmpRes;
		}

		// added to enhance 881 statistics for now so no reshuffle is needed becasue of it
		public bool Expression881(string Val1, string op, string ValCompareTo)
		{
			// Same operator handling as Expression; it is chosen only for a single-condition tag
			// whose trimmed name is "$881".
			int opnum = OpNum(op);
			bool tmpRes;
			// 091108 needed for <if name="" op="evendiv" -value="2">
			int temp1;

			switch (opnum)
			{
				case IFTag.EQUAL:
					return (Val1.ToLower().Equals(ValCompareTo.ToLower()));
				case IFTag.NOT_EQUAL:
					return (!Val1.ToLower().Equals(ValCompareTo.ToLower()));
				case IFTag.GREATER:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) > 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) > 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) > 0;
					}
					return tmpRes;
				case IFTag.LESS:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) < 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) < 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) < 0;
					}
					return tmpRes;
				case IFTag.GREATER_OR_EQUAL:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) >= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) >= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) >= 0;
					}
					return tmpRes;
				case IFTag.LESS_OR_EQUAL:
					if (!ValCompareTo.Equals(""))
					{
						if (ValCompareTo.IndexOf(".") != -1)
						{
							try
							{
								double d1 = System.Convert.ToDouble(Val1);
								tmpRes = d1.CompareTo(System.Convert.ToDouble(ValCompareTo)) <= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
							} // try
						}
						else
						{
							try
							{
								int int1 = System.Convert.ToInt32(Val1);
								tmpRes = int1.CompareTo(System.Convert.ToInt32(ValCompareTo)) <= 0;
							} // try
							catch (Exception)
							{
								tmpRes = (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
							} // try
						} // if
					} // if
					else
					{
						return (Val1.ToLower()).CompareTo(ValCompareTo.ToLower()) <= 0;
					}
					return tmpRes;
				case IFTag.STARTS_WITH:
					return (Val1.ToLower()).StartsWith(ValCompareTo.ToLower());
				case IFTag.ENDS_WITH:
					return (Val1.ToLower()).EndsWith(ValCompareTo.ToLower());
				case IFTag.CONTAINS:
					return (Val1.ToLower()).IndexOf(ValCompareTo.ToLower()) >= 0;
				case IFTag.EMPTY:
					return Val1.Equals("");
				case IFTag.NOT_EMPTY:
					return !Val1.Equals("");
				case IFTag.EVEN:
					try
					{
						temp1 = System.Convert.ToInt32(Val1);
					} // try
					catch (System.Exception)
					{
						temp1 = 0;
					} // try
					return ((temp1 % 2) == 0);
				case IFTag.ODD:
					try
					{
						temp1 = System.Convert.ToInt32(Val1);
					} // try
					catch (System.Exception)
					{
						temp1 = 0;
					} // try
					return ((temp1 % 2) != 0);
				case IFTag.WILDCARD:
					return wildcard(Val1.ToLower(), (ValCompareTo.ToLower()));
				case IFTag.CONTAINS_PLUS:
					return advanced(Val1.ToLower(), (ValCompareTo.ToLower()));
				case IFTag.EVEN_DIV:
					try
					{
						tmpRes = (System.Convert.ToInt32(Val1)) % (System.Convert.ToInt32(ValCompareTo)) == 0;
					} // try
					catch (Exception)
					{
						tmpRes = false;
					} // try
					break;
				default:
					return false;
			} // switch
			return tmpRes;
		}

		// Query Handling

		private bool wildcard(string sp, string wc)
		{
			// Matches the whole of sp against pattern wc, where '*' matches any run including none
			// and '?' matches exactly one character. Callers pass both sides lowercased, so
			// matching is case-insensitive. "report.txt" against "*.txt" is true, and "abc"
			// against "a?" is false because a character is left over.
			int wc_i = 0, n_wc;
			int sp_i = 0, n_sp;

			n_sp = sp.Length;
			n_wc = wc.Length;

			while ((sp_i < n_sp) && (wc_i < n_wc))
			{
				switch (wc[wc_i])
				{
					// Each suffix of sp, starting at the current position, is tried recursively
					// against the rest of the pattern. If none matches, sp_i has reached the end
					// and the checks after the loop decide the result.
					case '*': // Check all possibilities
						wc_i = wc_i + 1; // * yelds true right away
						while (sp_i < n_sp)
						{
							if (wildcard(sp.Substring(sp_i++), wc.Substring(wc_i)))
							{
								return true;
							}
						} // while
						break;
					case '?':
						sp_i = sp_i + 1;
						wc_i = wc_i + 1;
						break;
					default:
						if (wc[wc_i] != sp[sp_i])
						{
							return false;
						} // if
						sp_i = sp_i + 1;
						wc_i = wc_i + 1;
						break;
				} // switch
			} // while

			// Trailing '*' characters match the empty rest, so "abc" matches "abc*" and an empty
			// sp matches "*".
			while ((wc_i < n_wc) && (wc[wc_i] == '*'))
			{
				wc_i = wc_i + 1;
			} // while

			// Both strings must be fully consumed; leftover text on either side means no match.
			if ((wc_i != n_wc) || (sp_i != n_sp))
			{
				return false;
			}
			else
			{
				return true;
			} // if
		}


		/// <summary>
		/// Encodes one search term's outcome: 0 means a '+' term is missing or a '-' term is
		/// present, which fails the whole search. 1 and 2 are a satisfied '+' or '-' term. 3 and 4
		/// are a plain term found or missing. The search is a substring search on the strings as
		/// given.
		/// </summary>
		private int compareAdvanced(string Val1, int iOp, string ValCompareTo)
		{
			bool WordFound;

			switch (iOp)
			{
				case '+':
					// Now check for existence
					WordFound = Val1.IndexOf(ValCompareTo) >= 0;
					if (!WordFound)
					{
						return 0;
					}
					else
					{
						return 1;
					}
				case '-':
					// Now check for existence
					WordFound = Val1.IndexOf(ValCompareTo) >= 0;
					if (!WordFound)
					{
						return 2;
					}
					else
					{
						return 0;
					}
				default:
				{
					// Now check for existence
					WordFound = Val1.IndexOf(ValCompareTo) >= 0;
					if (!WordFound)
					{
						return 4;
					}
					else
					{
						return 3;
					}
				}
			}
		}

		// 050504 changed structure to be able to find '-' only
		// 050504 it is sure most are words but they should be this way

		private bool advanced(string sVal, string sMulti)
		{


			// Parses sMulti as a search expression of space-separated words and quoted phrases.
			// Terms with '+' must occur, terms with '-' must not occur, and plain terms are
			// optional. For sVal "red car green" and sMulti "+red -blue green": red gives 1, blue
			// gives 2 and green gives 3, so the result is true. An empty sMulti is true.
			System.Text.StringBuilder sbSearch = new System.Text.StringBuilder(40);
			char t;
			int status;
			int iOperator = 0;
			bool InString = false;
			bool Connected = false;
			bool MinusFound = false;
			bool PlusFound = false; // 050508 don't get it these two does no seam to work properly
			int i = 0;
			int textLength = sMulti.Length;


			while (i < textLength)
			{
				t = sMulti[i];

				// A space outside quotes ends the current word by setting Connected; the word is
				// tested when the next non-space character arrives.
				if ((t == ' ') && (!InString))
				{
					if (sbSearch.Length > 0)
					{
						Connected = true;
					}
					i++;
				}
				else
				{
					if (!InString)
					{
						// A '+' or '-' also ends a pending word, so "red+blue" tests "red" before
						// "blue" takes the '+'.
						if (t == '+' || t == '-' || Connected)
						{
							if (sbSearch.Length > 0)
							{
								status = compareAdvanced(sVal, iOperator, sbSearch.ToString());

								// Status 0 fails the search at once. Despite the flag names,
								// MinusFound records that a plain term was found, and PlusFound
								// records that a plain term was missing.
								switch (status)
								{
									case 0:
										return false;
									case 3:
										MinusFound = true;
										break;
									case 4:
										PlusFound = true;
										break;
								} // switch
								sbSearch.Length = 0;
								Connected = false;
								iOperator = 0;
							} // if
						} // if
					} // if
					switch (t)
					{
						case '+':
							if (InString)
							{
								sbSearch.Append('+');
							}
							else
							{
								iOperator = '+';
							} // if
							break;
						case '-':
							if (InString)
							{
								sbSearch.Append('-');
							}
							else
							{
								iOperator = '-';
							} // if
							break;
						case ' ':
							if (InString)
							{
								sbSearch.Append(' ');
							}
							break;
						// The closing quote tests the whole phrase, spaces included, with the
						// operator that preceded the opening quote.
						case '"':
							if (InString)
							{ // it was the last '"'
							  // do search
								status = compareAdvanced(sVal, iOperator, sbSearch.ToString());
								switch (status)
								{
									case 0:
										return false;
									case 3:
										MinusFound = true;
										break;
									case 4:
										PlusFound = true;
										break;
								} // switch
								sbSearch.Length = 0;
								Connected = false; // logically
								iOperator = 0;
								InString = false;
							}
							else
							{ // should be the first '"'  it does not work to do another here
								InString = true;
							} // If
							break;
						case '!':
						case ',':
						default:
							// ordinary char
							// add to string
							sbSearch.Append(t);
							break;
					} // switch
					i++;
				} // if blank and not InString
			} // while

			// now if there is something left test this

			if (sbSearch.Length > 0)
			{
				// The last word has no following separator, so it is tested here.
				status = compareAdvanced(sVal, iOperator, sbSearch.ToString());

				switch (status)
				{
					case 0:
						return false;
					case 3:
						MinusFound = true;
						break;
					case 4:
						PlusFound = true;
						break;
				} // switch
			} // if

			// If no plain term was missing, the result is true. If one was missing, the search
			// passes only when at least one other plain term was found. Plain terms therefore need
			// at least one hit.
			if (PlusFound)
			{
				return MinusFound;
			}
			else
			{
				return true;
			} // if
		}
	}
}
