namespace Fenmero.Utils
{
	using QUARARIX;
	using Fenmero.Structs;

	/// <summary>
	/// Control state bits, extended flag bits, input types and event codes of the dialog protocol.
	/// </summary>
	public class Constants
	{
		// ControlData.dwState, low word
		public const int ST_HIDDEN = ControlData.CTRL_HIDDEN;
		public const int ST_GRAYED = ControlData.CTRL_DISABLED;
		public const int ST_GROUP_FOCUS = 0x0008;

		// FenmeroControl.dwFlags1, the same bits Form tests under Py/CtlPos names
		public const int EXTFLAG1_HTML_HREF = Py.F_Hyper;
		public const int EXTFLAG1_LISTBOX = Py.F_HyperEx;
		public const int EXTFLAG1_INPUTFILE = Py.F_AddFile;
		public const int EXTFLAG1_RICH_TEXT = CtlPos.WS_DATA;
		public const int EXTFLAG1_BUTTON = Py.F_HtmlBtns;
		public const int EXTFLAG1_SAVE_COOKIE = Generic.FLAGS_COOKIE;
		public const int EXTFLAG1_DDLIST = Generic.FLAGS_UNICB;

		// ControlData.intype
		public const int INTYPE_NUMERIC = 0x0001;
		public const int INTYPE_UPPERCASE = 0x0002;
		public const int INTYPE_NUMLENMASK = 0x0FF0;

		// Event.uiMsg
		public const int KR_EC_LOADED = Generic.WM_INITDIALOG;
		public const int KR_EC_SETFOCUS = 0x0007;
		public const int KR_EC_CLOSE = 0x0010;

		// LoadDesc.dwFlags of a load the engine asks for: open it in a new window
		public const int EDEF_LDF_DONTLOAD = 0x0001;
	}
}
