namespace obrenex
{
	/// <summary>
	/// BROWSER tag: the browser and operating system a template block is meant for,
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

		public BROWSERTag()
		{
		}

		public BROWSERTag(string tag)
		{
			m_browser = readParameter(tag, "browser");
			m_OS = readParameter(tag, "os");
		}

		private string readParameter(string tag, string key)
		{
			UniTag ut = new UniTag();
			if (ut.getPos(tag, key))
			{
				return tag.Substring(ut.iStartData, ut.iEndData - ut.iStartData);
			}
			return null;
		}
	}
}
