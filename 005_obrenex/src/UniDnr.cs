namespace obrenex
{
	/// <summary>
	/// Field names ($10004, $LE, $ORDER_ID): letters, digits and underscore.
	/// </summary>
	public class UniDnr
	{
		public static bool CharOK(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_';
		}
	}
}
