/*
 * Names engine-side constants: control types, event messages, message box kinds and answers, and
 * load flags. KrCtlType copies Fenmero.Controls, which copies Generic in turn. Most Messages
 * members map onto Generic window messages.
 */
namespace QUARARIX
{
	/// <summary>
	/// Control types as Exec names them: the same values as Fenmero.Controls.
	/// </summary>
	public class KrCtlType
	{
		/// <summary>
		/// There is no member for Controls.FRAME, INLINEFRAME or GROUP, so 15 of its 18 types have
		/// a name here.
		/// </summary>
		public const short KR_TEXT = Fenmero.Controls.STATIC;
		public const short KR_EDIT = Fenmero.Controls.EDIT;
		public const short KR_EDITM = Fenmero.Controls.TEXT;
		public const short KR_PICTURE = Fenmero.Controls.DIB;
		public const short KR_PUSHBUTTON = Fenmero.Controls.PUSHBUTTON;
		public const short KR_CHECKBOX = Fenmero.Controls.CHECKBOX;
		public const short KR_RADIOBUTTON = Fenmero.Controls.RADIOBUTTON;
		public const short KR_COMBO = Fenmero.Controls.COMBO;
		public const short KR_COMBO_EDIT = Fenmero.Controls.DROPBOX;
		public const short KR_LIST = Fenmero.Controls.SELECTLIST;
		public const short KR_IMAGE = Fenmero.Controls.IMAGE;
		public const short KR_TABSTRIP = Fenmero.Controls.TAB;
		public const short KR_TABPAGE = Fenmero.Controls.TABPAGE;
		public const short KR_GRID = Fenmero.Controls.GRID;
		public const short KR_DATEPICK = Fenmero.Controls.DATE;
	}

	/// <summary>Event messages (Event.uiMsg) the pages send.</summary>
	public enum Messages
	{
		/// <summary>
		/// This WM_COMMAND is 0, not Generic.WM_COMMAND; APPLET_COMMAND is the member that carries
		/// Generic's value.
		/// </summary>
		WM_COMMAND = 0,
		APPLET_INITIALIZE = Generic.WM_INITDIALOG,
		APPLET_COMMAND = Generic.WM_COMMAND,
		APPLET_TIMER = Generic.WM_TIMER,
		APPLET_KRASPMSG = Generic.WM_BROADCAST,
		APPLET_RECORD = Generic.WM_GENERICFLAGS,
		APPLET_FRAMECMD = Generic.WM_FRAMECMD,
		APPLET_PDAOPTIMIZE = Generic.WM_FRAMECTRL
	}

	/// <summary>Message box kinds (MsgBoxDesc.dwFlags).</summary>
	public enum DLGF
	{
		DLGF_NONE = 0,
		DLGF_ONEBUTTON = 1,
		DLGF_YESNO = 2,
		DLGF_YESNOCANCEL = 3,
		DLGF_TWOBUTTON = 4,
		/// <summary>
		/// DLGF_BASE (0x000F) spans the low four bits, where each kind above, 0 to 4, fits.
		/// </summary>
		DLGF_BASE = 0x000F
	}

	public enum CTLF
	{
		CTLF_LIVE = Generic.FLAGS_2STATE
	}

	/// <summary>LoadDesc.dwFlags of a load the pages ask for.</summary>
	public enum LOADF
	{
		/// <summary>
		/// 4096 is 0x1000, and LOAD_BRSTARTUP's 8192 is 0x2000, so the two are separate bits.
		/// </summary>
		RELOAD = 4096
	}

	public enum Flags
	{
		LOAD_BRSTARTUP = 8192
	}

	public partial class Exec
	{
		/// <summary>Message box answers.</summary>
		public class DF
		{
			/// <summary>
			/// The answers overlap: ONE equals OK (1) and TWO equals CANCEL (2), so a two-button
			/// answer uses the same numbers as OK and Cancel.
			/// </summary>
			public const int OK = 1;
			public const int CANCEL = 2;
			public const int YES = 6;
			public const int NO = 7;
			public const int ONE = 1;
			public const int TWO = 2;
		}
	}
}
