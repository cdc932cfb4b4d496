/*
 * Gives Fenmero names to Generic's control type codes and flag bits for dialog records. Controls
 * holds the type codes, and QUARARIX.KrCtlType copies them again, so one type value has three
 * names. CtlPos and Py name bits of the same dwFlags1 word, and some names share a Generic bit:
 * WS_BORDER and F_HyperEx are both FLAGS_LINK, and F_HtmlBtns and Vm.KR_ZONE_VM_OBJ are both
 * FLAGS_WANT_CLICK. Such a bit can only be read correctly together with the control type.
 */
namespace Fenmero
{
	using QUARARIX;

	/// <summary>
	/// Control types of the dialog records (FenmeroControl.nType), the same values as QUARARIX.KrCtlType.
	/// </summary>
	public class Controls
	{
		/// <summary>
		/// Every value here is a short copied from a Generic FM_TYPE constant, so changing one here
		/// also changes the matching KrCtlType member.
		/// </summary>
		public const short STATIC = Generic.FM_TYPE_TEXT;
		public const short EDIT = Generic.FM_TYPE_DATA;
		public const short TEXT = Generic.FM_TYPE_EDITM;
		public const short DIB = Generic.FM_TYPE_BITM3D;
		public const short PUSHBUTTON = Generic.FM_TYPE_PUSH;
		public const short CHECKBOX = Generic.FM_TYPE_CHECK;
		public const short RADIOBUTTON = Generic.FM_TYPE_RADIO;
		public const short COMBO = Generic.FM_TYPE_COMBO;
		public const short DROPBOX = Generic.FM_TYPE_COMBOED;
		public const short SELECTLIST = Generic.FM_TYPE_LISTBOX;
		public const short IMAGE = Generic.FM_TYPE_BITMAP;
		public const short TABPAGE = Generic.FM_TYPE_WINDOW;
		public const short TAB = Generic.FM_TYPE_TAB;
		public const short FRAME = Generic.FM_TYPE_FRAME;
		public const short INLINEFRAME = Generic.FM_TYPE_FRAMEU;
		public const short GROUP = Generic.FM_TYPE_GROUP;
		public const short GRID = Generic.FM_TYPE_GRID;
		public const short DATE = Generic.FM_TYPE_DATE;
	}

	/// <summary>
	/// Layout flag bits of FenmeroControl.dwFlags1.
	/// </summary>
	public class CtlPos
	{
		public const int WS_TABSTOP = Generic.FLAGS_TABSTOP;
		public const int WS_HIDE = Generic.FLAGS_HIDDEN;
		/// <summary>
		/// WS_BORDER and WS_GROUP take Generic bits whose names differ from theirs (FLAGS_LINK,
		/// FLAGS_WANT_SELCHANGE); F_HyperEx in Py tests the same FLAGS_LINK bit.
		/// </summary>
		public const int WS_BORDER = Generic.FLAGS_LINK;
		public const int WS_GROUP = Generic.FLAGS_WANT_SELCHANGE;
		public const int WS_DATA = Generic.FLAGS_LITERAL;
		public const int WS_TABNEXTLINE = Generic.FLAGS_SPANCOLS;
		public const int WS_DATANEXTLINE = Generic.FLAGS_SPANROWS;
	}

	/// <summary>
	/// Presentation flag bits of FenmeroControl.dwFlags1 (meaning depends on the control type).
	/// </summary>
	public class Py
	{
		public const int F_Hyper = Generic.FLAGS_HYPERLINK;
		public const int F_HyperEx = Generic.FLAGS_LINK;
		public const int F_Right = Generic.FLAGS_RIGHT;
		public const int F_Center = Generic.FLAGS_CENTER;
		public const int F_AddFile = Generic.FLAGS_UPLOAD;
		public const int F_RdOnly = Generic.FLAGS_READONLY;
		public const int F_Password = Generic.FLAGS_PASSWD;
		public const int F_AutoSize = Generic.FLAGS_BM_STRETCH;
		public const int F_Change = Generic.FLAGS_WANT_MODIFIED;
		public const int F_HtmlBtns = Generic.FLAGS_WANT_CLICK;
		/// <summary>
		/// This is the only flag here given as a literal rather than a Generic flag: bit 4,
		/// 0x00000010.
		/// </summary>
		public const int F_VtTop = 0x00000010;
	}

	public class Vm
	{
		/// <summary>
		/// This is the same bit as Py.F_HtmlBtns, read under another name.
		/// </summary>
		public const int KR_ZONE_VM_OBJ = Generic.FLAGS_WANT_CLICK;	// a link the engine handles
	}

	public class Global
	{
		public enum SFS
		{
			/// <summary>
			/// SFS_NOTIFYSELC and SFS_DBLCLICK are literal bits 11 and 12 (0x800 and 0x1000); only
			/// SFS_SELLINKS comes from Generic.
			/// </summary>
			SFS_NOTIFYSELC = 0x00000800,
			SFS_DBLCLICK = 0x00001000,
			SFS_SELLINKS = Generic.FLAGS_LCLINK
		}

		public const short DTA_RIGHT = 1;
	}
}
