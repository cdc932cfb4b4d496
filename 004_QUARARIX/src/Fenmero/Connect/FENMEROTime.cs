/*
 * Measures whole minutes elapsed since construction or the last SetTime call; the constructor
 * argument is ignored.
 */
using System;
using System.Security.Cryptography;

namespace Fenmero.Connect
{
	class FENMEROTime
	{
		DateTime m_last;
		public FENMEROTime(int nValue)
		{
			SetTime();
		}
		public void SetTime()
		{
			m_last = DateTime.Now;
		}

		public int Diff()
		{
			TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - m_last.Ticks);
			return (int)ts.TotalMinutes;
		}
	}
}
