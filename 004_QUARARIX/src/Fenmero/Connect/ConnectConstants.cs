/*
 * Names the numbers used on the engine connection: buffer sizes, answers to file block calls,
 * kinds of block call, a system error code, setting types, a socket error code and frame targets.
 * Most values come from ProtoFld and Generic, so raw protocol fields can be cast to these enums
 * and any change in those definitions carries over here.
 */
namespace Fenmero.Connect
{
	using QUARARIX;
	using Fenmero.Structs;

	public class DataGlobal
	{
		/// <summary>
		/// Follows ProtoFld.STRUCT_SIZE, so resizing that struct changes this value too.
		/// </summary>
		public const int PROTO_SIZE = ProtoFld.STRUCT_SIZE;
		public const int TCP_PACK_HDR_LEN = 8;
		public const int FILE_NAME_LEN = 260;
		public const int TEXT_PARAM_SIZE = 64;
	}

	/// <summary>File block call answers (ProtoFld.nCtrlCurr).</summary>
	public enum FF_CONTROLS
	{
		/// <summary>
		/// Only FF_OK is fixed; the rest count up from it, so FILE_CANT_FIND_NAME is 1 and
		/// FILE_CANT_OPEN_UNKNOWN is 9, and inserting a member renumbers every later one.
		/// </summary>
		FF_OK = 0,
		FILE_CANT_FIND_NAME,
		FILE_CANT_SAVE_LOCAL,
		FILE_CANT_SAVE_NO_AUTH,
		FILE_CANT_SAVE_BAD_NAME,
		FILE_CANT_SAVE_UNKNOWN,
		FILE_CANT_OPEN,
		FILE_CANT_OPEN_NO_ACCESS,
		FILE_CANT_OPEN_BAD_NAME,
		FILE_CANT_OPEN_UNKNOWN
	}

	/// <summary>Block calls from the engine (ProtoFld.nOpCode of a 0x20 packet).</summary>
	public enum BLOCKTYPE
	{
		BLCK_MSGBOX = ProtoFld.CODE_MSGBOX,
		BLCK_SET_TIMER = ProtoFld.CODE_TIMERSET,
		BLCK_KILL_TIMER = ProtoFld.CODE_TIMERKILL,
		BLCK_SET_FRAME = ProtoFld.CODE_SETFRAME,
		BLCK_SET_FRAMECOM = ProtoFld.CODE_FRAMECMD,
		BLCK_GET_PARAM = ProtoFld.CODE_GETPARAM,
		BLCK_SET_PARAM = ProtoFld.CODE_SETPARAM,
		BLCK_GET_FILE = ProtoFld.CODE_GETFILE,
		BLCK_PUT_FILE = ProtoFld.CODE_PUTFILE
	}

	public enum ERROR_BLOCKCALL
	{
		SYS_ERROR_BLOCKCALL = Generic.WTSE_SYSTEM_ERROR
	}

	public enum ESETTING_TYPE
	{
		PHONE_WIDTH = 1,
		FONTSIZE = 2
	}

	public enum SOCKET_ERRORS
	{
		WAITING_FOR_SERVICE = 10061	// connection refused: the session is not listening (yet)
	}

	/// <summary>Frame targets (SetFramesDesc.nFrame).</summary>
	public enum SFWindow
	{
		MIDDLE = Generic.MAIN_FRAME,
		LEFT = Generic.LEFT_FRAME,
		TOP = Generic.TOP_FRAME,
		RIGHT = Generic.RIGHT_FRAME,
		BOTTOM = Generic.BOTTOM_FRAME,
		POPUP = Generic.PARENT_OPENER
	}
}
