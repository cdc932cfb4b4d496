// The data of the obrenex data server stand-in (see DataServer.cs): its tables, read from a plain text
// file (data/obrenex-data.txt), and the answer to one request of the page.
//  - fenmero.ACTION: login/loginoffice (name and password against the users table), loginguest, register,
//    pwrecover, updateuser, logout, update (multi-value posts "$F(k)=v": column F of the row whose
//    multiValueRow column is k), cart.ORDERBET (the payment report: marks the order paid).
//  - each fenmero.SECTION: the rows of table DATABASE ordered by INDEX, those whose INDEX value is KEY,
//    at most COUNT, with exactly the RETFIELDs asked (a field $X is column X, else the request's value);
//    treeview sections get $LE $TY $VA $TX in every record (their KEY is the page's word-list switch).
//  - status codes: 0 ok, 801 wrong name or password, 802 not logged in, 803 user exists, 804 unknown order;
//    error replies (type 4): 805 unknown table or index, 806 bad packet; timeout replies (type 3): 807
//    when the tables read take longer than the request's budget (fenmero.TIMEOUT ms, else Budget).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using obrenex;

namespace ObrenexServer
{
	public class Table
	{
		public string Name;
		public int Delay;
		public List<string> Columns = new List<string>();
		public List<string[]> Rows = new List<string[]>();

		public int Column(string field)
		{
			string n = field.StartsWith("$") ? field.Substring(1) : field;
			return Columns.FindIndex(c => c.Equals(n, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The column of a section's INDEX: -1 when none is named, -2 when the table has no such column.</summary>
		public int Index(string index)
		{
			return String.IsNullOrEmpty(index) ? -1 : Column(index) < 0 ? -2 : Column(index);
		}

		public string[] Find(string column, string value)
		{
			int ix = Column(column);
			return ix < 0 ? null : Rows.Find(r => r[ix].Equals(value, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class Database
	{
		public const int OK = 0, WRONG_LOGIN = 801, NOT_LOGGED_IN = 802, USER_EXISTS = 803, UNKNOWN_ORDER = 804,
			UNKNOWN_TABLE = 805, BAD_PACKET = 806, TIMED_OUT = 807;

		private static readonly string[] TreeFields = { "$LE", "$TY", "$VA", "$TX" };
		private readonly Dictionary<string, Table> m_tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, string> m_sessions = new Dictionary<string, string>();
		public int Budget = 2000;

		private class Section
		{
			public string Name, Command = "", Database = "", Index = "", Key;
			public int Count = -1;
			public bool InRecord;
			public List<string> SectionFields = new List<string>(), RecordFields = new List<string>();
		}

		public static Database Load(string path)
		{
			Database db = new Database();
			Table t = null;
			foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				Match m = Regex.Match(line, @"^\[(\w+)(?:\s+delay=(\d+))?\]$");
				if (m.Success)
				{
					t = new Table { Name = m.Groups[1].Value, Delay = m.Groups[2].Success ? Int32.Parse(m.Groups[2].Value) : 0 };
					db.m_tables[t.Name] = t;
				}
				else if (t != null && t.Columns.Count == 0)
					t.Columns.AddRange(line.Split(';').Select(c => c.Trim()));
				else if (t != null)
				{
					string[] row = new string[t.Columns.Count];
					string[] f = line.Split(';');
					for (int i = 0; i < row.Length; i++)
						row[i] = i < f.Length ? f[i].Trim() : "";
					t.Rows.Add(row);
				}
			}
			return db;
		}

		public Table this[string name]
		{
			get { Table t; return m_tables.TryGetValue(name, out t) ? t : null; }
		}

		public string ErrorReply(int status, string text)
		{
			return Reply(FenbezoReply.ERROR, new List<string> { "fenmero.STATUS=" + status, "fenmero.ERROR=" + text });
		}

		private static string Reply(int type, List<string> items)
		{
			return type + "\u0001" + String.Join("\u0001", items);
		}

		/// <summary>Answers one request body ("1\r" and name=value lines) with a reply body.</summary>
		public string Answer(string body, TextWriter log)
		{
			string[] lines = body.Split('\r');
			if (lines[0] != FenbezoData.QUERY.ToString())
				return ErrorReply(BAD_PACKET, "not a query");
			Dictionary<string, string> par = new Dictionary<string, string>();
			List<Section> sections = new List<Section>();
			Stack<Section> open = new Stack<Section>();
			for (int i = 1; i < lines.Length; i++)
			{
				int eq = lines[i].IndexOf('=');
				if (eq < 0)
					continue;
				string n = lines[i].Substring(0, eq), v = lines[i].Substring(eq + 1);
				if (n == "fenmero.END")
					break;
				if (n == "fenmero.SECTION")
				{
					open.Push(new Section { Name = v });
					sections.Add(open.Peek());
					continue;
				}
				if (open.Count == 0)
				{
					if (!par.ContainsKey(n))
						par[n] = v;
					continue;
				}
				Section s = open.Peek();
				int count;
				switch (n)
				{
					case "fenmero.COMMAND": s.Command = v; break;
					case "fenmero.DATABASE": s.Database = v; break;
					case "fenmero.INDEX": s.Index = v; break;
					case "fenmero.KEY": s.Key = v; break;
					case "fenmero.COUNT": if (Int32.TryParse(v, out count)) s.Count = count; break;
					case "fenmero.RECORD": s.InRecord = true; break;
					case "fenmero.RECORDEND": s.InRecord = false; break;
					case "fenmero.SECTIONEND": open.Pop(); break;
					case "fenmero.RETFIELD":
						List<string> fields = s.InRecord ? s.RecordFields : s.SectionFields;
						if (!fields.Contains(v))
							fields.Add(v);
						break;
				}
			}

			int budget;
			if (!par.ContainsKey("fenmero.TIMEOUT") || !Int32.TryParse(par["fenmero.TIMEOUT"], out budget) || budget <= 0)
				budget = Budget;
			Stopwatch sw = Stopwatch.StartNew();
			List<string> items = new List<string>();
			string reply = null;
			int status;
			lock (m_tables)
			{
				status = Act(par, sections);
			}
			items.Add("fenmero.STATUS=" + status);
			foreach (Section s in sections)
			{
				Table t = null;
				if (s.Database.Length > 0 && (t = this[s.Database]) == null)
				{
					reply = ErrorReply(UNKNOWN_TABLE, "unknown table " + s.Database);
					break;
				}
				if (t != null && t.Index(s.Index) == -2)
				{
					reply = ErrorReply(UNKNOWN_TABLE, "unknown index " + s.Index + " of " + s.Database);
					break;
				}
				if (t != null && t.Delay > 0)
				{
					int left = budget - (int)sw.ElapsedMilliseconds;
					Thread.Sleep(Math.Max(0, Math.Min(left, t.Delay)));
					if (t.Delay > left)
					{
						reply = Reply(FenbezoReply.TIMEOUT, new List<string> { "fenmero.STATUS=" + TIMED_OUT });
						break;
					}
				}
				lock (m_tables)
				{
					AnswerSection(s, t, par, items);
				}
			}
			if (reply == null)
				reply = Reply(FenbezoReply.RESULT, items);
			string session;
			par.TryGetValue("fenmero.SESSION", out session);
			log.WriteLine("{0:HH:mm:ss} session {1} action {2} sections {3}: {4}", DateTime.Now, session,
				par.ContainsKey("fenmero.ACTION") ? par["fenmero.ACTION"] : "-",
				String.Join(",", sections.Select(s => s.Name + (s.Database.Length > 0 ? "(" + s.Database + ")" : ""))),
				reply.Substring(0, 1) + " " + reply.Split('\u0001')[1]);
			return reply;
		}

		private void AnswerSection(Section s, Table t, Dictionary<string, string> par, List<string> items)
		{
			bool tree = s.Command.ToLower().StartsWith("treeview");
			List<string> recordFields = tree ? TreeFields.Union(s.RecordFields).ToList() : s.RecordFields;
			List<string[]> rows = new List<string[]>();
			if (t != null)
			{
				int ix = t.Index(s.Index);
				IEnumerable<string[]> sel = t.Rows;
				if (ix >= 0)
					sel = sel.OrderBy(r => r[ix], new ValueOrder());
				if (ix >= 0 && !tree && !String.IsNullOrEmpty(s.Key))
					sel = sel.Where(r => r[ix].Equals(s.Key, StringComparison.OrdinalIgnoreCase));
				if (s.Count >= 0)
					sel = sel.Take(s.Count);
				rows = sel.ToList();
			}
			items.Add("fenmero.SECTION=" + s.Name);
			items.Add("fenmero.COUNT=" + rows.Count);
			foreach (string f in s.SectionFields)
				items.Add(f + "=" + Value(t, rows.Count > 0 ? rows[0] : null, f, par));
			for (int i = 0; i < rows.Count; i++)
			{
				items.Add("fenmero.RECORD=" + (i + 1));
				foreach (string f in recordFields)
					items.Add(f + "=" + Value(t, rows[i], f, par));
			}
			items.Add("fenmero.SECTIONEND=" + s.Name);
		}

		private static string Value(Table t, string[] row, string field, Dictionary<string, string> par)
		{
			int ix = t == null ? -1 : t.Column(field);
			if (row != null && ix >= 0)
				return row[ix];
			string v;
			return par.TryGetValue(field, out v) ? v : "";
		}

		private int Act(Dictionary<string, string> par, List<Section> sections)
		{
			Func<string, string> p = n => par.ContainsKey(n) ? par[n] : "";
			string session = p("fenmero.SESSION"), name = p("login_NAME"), password = p("login_PASSWORD");
			Table users = this["users"];
			string[] user = name.Length > 0 && users != null ? users.Find("NAME", name) : null;
			string who;
			switch (p("fenmero.ACTION"))
			{
				case "login":
				case "loginoffice":
					if (user == null || !user[users.Column("PASSWORD")].Equals(password))
						return WRONG_LOGIN;
					m_sessions[session] = user[users.Column("NAME")];
					return OK;
				case "loginguest":
					m_sessions[session] = "";
					return OK;
				case "register":
					if (name.Length == 0 || users == null)
						return WRONG_LOGIN;
					if (user != null)
						return USER_EXISTS;
					user = Enumerable.Repeat("", users.Columns.Count).ToArray();
					user[users.Column("NAME")] = name;
					users.Rows.Add(user);
					SetUser(users, user, password, par);
					m_sessions[session] = name;
					return OK;
				case "pwrecover":
					return user != null ? OK : WRONG_LOGIN;
				case "updateuser":
					if (!m_sessions.TryGetValue(session, out who) || who.Length == 0)
						return NOT_LOGGED_IN;
					SetUser(users, users.Find("NAME", who), password, par);
					return OK;
				case "logout":
					m_sessions.Remove(session);
					return OK;
				case "update":
					foreach (KeyValuePair<string, string> kv in par)
					{
						Match m = Regex.Match(kv.Key, @"^(\$[^(]+)\((.*)\)$");
						if (!m.Success)
							continue;
						foreach (Table t in sections.Select(s => this[s.Database]).Where(t => t != null).Distinct())
						{
							string[] row = t.Column(m.Groups[1].Value) < 0 ? null : t.Find(p("multiValueRow"), m.Groups[2].Value);
							if (row != null)
								row[t.Column(m.Groups[1].Value)] = kv.Value;
						}
					}
					return OK;
				case "cart.ORDERBET":
					Table orders = this["orders"];
					string[] order = orders == null ? null : orders.Find("ORDER_ID", p("$ORDER_ID"));
					if (order == null)
						return UNKNOWN_ORDER;
					order[orders.Column("DT_NR")] = p("$DT_NR");
					order[orders.Column("PAID")] = "1";
					return OK;
			}
			return OK;
		}

		private static void SetUser(Table users, string[] user, string password, Dictionary<string, string> par)
		{
			if (password.Length > 0)
				user[users.Column("PASSWORD")] = password;
			for (int i = 0; i < users.Columns.Count; i++)
			{
				string v;
				if (!users.Columns[i].Equals("NAME") && !users.Columns[i].Equals("PASSWORD") && par.TryGetValue("$" + users.Columns[i], out v))
					user[i] = v;
			}
		}

		/// <summary>Numbers by value, other text by ordinal (Swedish å ä ö after z).</summary>
		private class ValueOrder : IComparer<string>
		{
			public int Compare(string a, string b)
			{
				decimal x, y;
				if (Decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out x)
					&& Decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out y))
					return x.CompareTo(y);
				return StringComparer.OrdinalIgnoreCase.Compare(a, b);
			}
		}
	}
}
