// QuararixEngine (stand-in for the dialog engine, see Program.cs): the dialog programs it serves.
// aspmain.d  the start dialog: one control of each type the pages render, and buttons that compute,
//            ask a yes/no message box, load the second dialog, set a timer, set frames and quit;
// aspsecond.d a second dialog; asplist.d a grid of many pages and a few less common controls;
// htlogin.d / asppda.d the start dialog for phones and PDAs.
using System;

namespace QuararixEngine
{
	class MainDialog : Dialog
	{
		int m_nPicture, m_nTicks;

		protected override void Build(string sArgs)
		{
			Title = "QUARARIX start";
			Cy = 350;
			GridHeader = new[] { "No", "Name", "Member", "Colour" };
			GridMap = new[] { 0, 1, 2, 3 };
			GridWidths = new short[] { 10, 40, 15, 20 };
			Add(1, K.STATIC, 10, 10, 55, 10, "Name:", 0);
			Add(2, K.EDIT, 70, 8, 100, 12, "", K.TABSTOP | K.TEXTCHANGE);
			Add(3, K.STATIC, 10, 26, 55, 10, "Password:", 0);
			Add(4, K.EDIT, 70, 24, 100, 12, "", K.TABSTOP | K.PASSWORD);
			Add(5, K.CHECKBOX, 185, 8, 70, 12, "&Member", K.TABSTOP | K.CHANGE);
			Add(6, K.RADIOBUTTON, 185, 24, 50, 12, "Small", K.TABSTOP | K.CHANGE).State = 1;
			Add(7, K.RADIOBUTTON, 240, 24, 50, 12, "Large", K.TABSTOP | K.CHANGE);
			Add(40, K.STATIC, 10, 42, 55, 10, "Colour:", 0);
			Add(8, K.COMBO, 70, 40, 100, 60, "", K.TABSTOP | K.AUTOPOST).Items = new[] { "Red", "Green", "Blue" };
			Add(41, K.STATIC, 10, 58, 55, 10, "Date:", 0);
			Add(11, K.DATE, 70, 56, 100, 12, DateTime.Today.ToString("yyMMdd"), K.TABSTOP);
			Ctl list = Add(9, K.SELECTLIST, 185, 40, 100, 40, "", K.TABSTOP);
			list.Items = new[] { "Alpha", "Beta", "Gamma" };
			list.State = -1;	// nothing chosen yet
			Add(12, K.DIB, 300, 8, 110, 20, ",Pressed 0 times", K.TABSTOP);
			Add(18, K.GROUP, 300, 34, 110, 50, "Logo", 0);
			Add(19, K.IMAGE, 320, 42, 32, 32, "logo.gif,Logo", 0);
			Add(13, K.TAB, 10, 86, 300, 14, "General,Details,2 0", K.TABSTOP).State = 1;
			Add(14, K.TABPAGE, 10, 102, 300, 40, "", 0);
			Add(15, K.TABPAGE, 10, 102, 300, 40, "", 0).Hidden = true;
			Add(16, K.STATIC, 4, 4, 290, 10, "Type a name, tick Member and press Compute.", 0).Parent = 14;
			Add(17, K.TEXT, 4, 4, 290, 32, "", K.TABSTOP).Parent = 15;
			Add(10, K.GRID, 10, 146, 300, 80, "", K.GRID_NOTIFY).State = K.NOSEL;
			Button(20, 10, 262, "&Compute");
			Button(21, 75, 262, "C&lear rows");
			Button(22, 140, 262, "&Second dialog");
			Button(23, 205, 262, "&Timer");
			Button(24, 270, 262, "&Frames");
			Button(25, 335, 262, "&Quit");
			Add(30, K.STATIC, 10, 282, 400, 10, "", 0);
			Add(31, K.STATIC, 10, 294, 400, 10, "No timer set.", 0);
			Add(32, K.STATIC, 10, 306, 400, 10, "", 0);
			Add(33, K.STATIC, 10, 318, 400, 10, "", 0);
			Add(34, K.STATIC, 10, 330, 400, 10, "", 0);
			FocusId = 2;
		}

		protected override void Initialize(Ctx x)
		{
			Find(34).Text = S.Recording ? "Recording on: " + S.Recorded + " event(s) recorded." : "Recording off.";
		}

		void Event(Ctx x, string sText)
		{
			SetText(x, 32, "Last event: " + sText);
		}

		protected override void Command(Ctx x, int id, int code)
		{
			Ctl c = Find(id);
			switch (id)
			{
				case 20: Compute(x); break;
				case 21:
				{
					int n = S.Rows.Count;
					if (x.MsgBox("Delete all " + n + " grid rows?", "Clear rows", K.YESNO) == K.YES)
					{
						S.Rows.Clear();
						Find(10).State = K.NOSEL;
						x.Set(Find(10));
						SetText(x, 30, "Deleted " + n + " row(s).");
					}
					else SetText(x, 30, "Kept " + n + " row(s).");
					break;
				}
				case 22: x.Load = "aspsecond.d"; break;
				case 23:
					x.SetTimer(1500);
					SetText(x, 31, "Timer set at " + DateTime.Now.ToString("HH:mm:ss") + ", fires in 1.5 s.");
					break;
				case 24:
					x.Frame(K.BLCK_SET_FRAME, K.FRAME_LEFT, 150, "aspsecond.d");
					x.Frame(K.BLCK_SET_FRAMECOM, K.FRAME_LEFT, 0, "24");
					SetText(x, 30, "Left frame set to aspsecond.d (150), frame command 24 sent.");
					break;
				case 25: x.Quit = true; break;
				case 12:
					c.Text = ",Pressed " + ++m_nPicture + " times";
					x.Set(c);
					Event(x, "picture pressed " + m_nPicture + " time(s)");
					break;
				case 2: Event(x, "name changed to '" + c.Text + "' (" + c.Text.Length + " letters)"); break;
				case 5: Event(x, "Member " + (c.State == 1 ? "on" : "off")); break;
				case 6:
				case 7: Event(x, "size " + (Find(7).State == 1 ? "Large" : "Small")); break;
				case 8: Event(x, "colour " + c.Item); break;
				case 9: Event(x, "list entry " + c.Item); break;
				case 13:
					Find(14).Hidden = c.State != 1;
					Find(15).Hidden = c.State != 2;
					x.Set(Find(14));
					x.Set(Find(15));
					Event(x, "tab " + (c.State == 2 ? "Details" : "General"));
					break;
				case 10:
					Event(x, c.State >= 1 && c.State <= S.Rows.Count
						? "row " + c.State + " selected: " + string.Join(" ", S.Rows[c.State - 1]) : "no row selected");
					break;
			}
		}

		void Compute(Ctx x)
		{
			string sName = Find(2).Text.Trim();
			x.Focus = 2;
			if (sName.Length == 0)
			{
				SetText(x, 30, "Type a name first.");
				return;
			}
			S.Computed++;
			bool bMember = Find(5).State == 1;
			string sColour = Find(8).Item;
			S.Rows.Add(new[] { (S.Rows.Count + 1).ToString(), sName, bMember ? "J" : "N", sColour });
			x.Set(Find(10));
			string sList = Find(9).Item;
			SetText(x, 30, string.Format("{0}: member {1}, size {2}, colour {3}, list {4}, date {5}, password {6} characters; row {7} added.",
				sName, bMember ? "yes" : "no", Find(7).State == 1 ? "Large" : "Small", sColour,
				sList.Length > 0 ? sList : "(none)", Find(11).Text, Find(4).Text.Length, S.Rows.Count));
		}

		protected override void Timer(Ctx x)
		{
			x.SetTimer(0);		// one shot
			SetText(x, 31, "Timer fired at " + DateTime.Now.ToString("HH:mm:ss") + " (" + ++m_nTicks + " time(s)).");
		}

		protected override void Other(Ctx x, int nMsg, int wp, int lp, byte[] texts)
		{
			if (nMsg == K.FRAMECMD) Event(x, "frame command " + lp);
			else if (nMsg == K.KRASPMSG) Event(x, "message '" + Wire.CStr(texts, lp, int.MaxValue) + "'");
			else if (nMsg == K.PDAOPTIMIZE)
			{
				// the page sends what was typed in control wp; the answer goes to the live text
				string s = Wire.CStr(texts, 0, int.MaxValue);
				Ctl c = Find(wp);
				if (c != null && c.HasInput) c.Text = s;
				SetText(x, 33, "Live: '" + s + "' has " + s.Length + " characters, upper case " + s.ToUpper() + ".");
			}
		}
	}

	class SecondDialog : Dialog
	{
		protected override void Build(string sArgs)
		{
			Title = "QUARARIX second dialog";
			Cx = 300;
			Cy = 120;
			Add(1, K.STATIC, 10, 10, 280, 10, "", 0);
			Add(2, K.STATIC, 10, 28, 50, 10, "Number:", 0);
			Add(3, K.EDIT, 60, 26, 60, 12, "12", K.TABSTOP).InType = K.NUMERIC;
			Button(4, 130, 26, "S&quare");
			Button(5, 10, 60, "&Back");
			Button(6, 75, 60, "&Quit");
			Add(7, K.STATIC, 10, 44, 280, 10, "", 0);
			FocusId = 3;
		}

		protected override void Initialize(Ctx x)
		{
			Find(1).Text = "Welcome, " + S.User + ". The start dialog computed " + S.Computed
				+ " time(s); the grid holds " + S.Rows.Count + " row(s).";
		}

		protected override void Command(Ctx x, int id, int code)
		{
			if (id == 4)
			{
				string s = Find(3).Text.Trim();
				long n;
				SetText(x, 7, long.TryParse(s, out n) && Math.Abs(n) < 3037000499
					? n + " squared is " + n * n + "." : "'" + s + "' is not a whole number.");
			}
			else if (id == 5) x.Load = "aspmain.d";
			else if (id == 6) x.Quit = true;
		}
	}

	// asplist.d: a grid of 130 rows with a check column, starting with row 7 selected (its page shown), a label
	// with brackets, a file field and a picture button whose caption a button clears.
	class ListDialog : Dialog
	{
		protected override void Build(string sArgs)
		{
			Title = "QUARARIX list";
			Cx = 330;
			Cy = 200;
			GridHeader = new[] { "No", "Name", "Done" };
			GridMap = new[] { 0, 1, 2 };
			GridWidths = new short[] { 10, 40, 10 };
			GridTypes = new short[] { 0, 0, K.CHECK };
			S.Rows.Clear();
			for (int i = 1; i <= 130; i++) S.Rows.Add(new[] { i.ToString(), "Row " + i, "N", "" });
			Add(1, K.STATIC, 10, 10, 140, 10, "Rows ]all[ below", 0);
			Add(2, K.EDIT, 10, 24, 140, 12, "", K.TABSTOP | K.UPLOAD);
			Add(3, K.DIB, 160, 10, 110, 20, ",Caption text", K.TABSTOP);
			Add(4, K.GRID, 10, 40, 300, 80, "", K.GRID_NOTIFY).State = 7;
			Button(5, 10, 150, "&Done rows");
			Button(6, 75, 150, "C&lear picture");
			Add(7, K.STATIC, 10, 170, 300, 10, "", 0);
			FocusId = 5;
		}

		protected override void Command(Ctx x, int id, int code)
		{
			if (id == 5) SetText(x, 7, "Done: " + string.Join(" ", S.Rows.FindAll(r => r[2] == "J").ConvertAll(r => r[0])));
			else if (id == 6)
			{
				Find(3).Text = "";
				x.Set(Find(3));
			}
		}
	}

	// The start dialog for phones (htlogin.d, args "login passwd start") and PDAs (asppda.d).
	class MobileDialog : Dialog
	{
		string m_sStart = "";

		protected override void Build(string sArgs)
		{
			string[] a = sArgs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (a.Length > 2) m_sStart = a[2];
			Title = "QUARARIX mobile";
			Cx = 200;
			Cy = 200;
			GridHeader = new[] { "No", "Name" };
			GridMap = new[] { 0, 1 };
			GridWidths = new short[] { 10, 40 };
			Add(1, K.STATIC, 4, 4, 190, 10, "", 0);
			Add(2, K.EDIT, 4, 18, 120, 12, "", K.TABSTOP);
			Button(3, 130, 18, "&Add");
			Add(4, K.GRID, 4, 34, 190, 96, "", K.GRID_NOTIFY).State = K.NOSEL;
			Add(6, K.STATIC, 4, 134, 190, 10, "", 0);
			Button(5, 4, 148, "&Quit");
			FocusId = 2;
		}

		protected override void Initialize(Ctx x)
		{
			Find(1).Text = "Hello " + S.User + (m_sStart.Length > 0 ? " (start " + m_sStart + ")" : "") + ".";
		}

		protected override void Command(Ctx x, int id, int code)
		{
			if (id == 3)
			{
				string s = Find(2).Text.Trim();
				if (s.Length == 0)
				{
					SetText(x, 6, "Type a name first.");
					return;
				}
				S.Rows.Add(new[] { (S.Rows.Count + 1).ToString(), s, "N", "" });
				x.Set(Find(4));
				SetText(x, 6, "Added '" + s + "' (" + s.Length + " letters) as row " + S.Rows.Count + ".");
			}
			else if (id == 5) x.Quit = true;
		}
	}
}
