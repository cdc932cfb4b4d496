namespace obrenex
{
	/// <summary>
	/// BROWSER tag: the session's browser and operating system (its callers set m_browser and m_OS),
	/// with the codes setUserInfo keeps in the session.
	/// </summary>
	public class BROWSERTag
	{
		public const string WIN = "WIN";
		public const string MAC = "MAC";
		public const string IE45 = "IE45";
		public const string IEOK = "IEOK";
		public const string N4 = "N4";
		public const string NOK = "NOK";

		public string m_browser;
		public string m_OS;

		public BROWSERTag(string tag = null)
		{
		}
	}
}
