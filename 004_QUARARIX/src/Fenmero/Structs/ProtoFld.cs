/*
 * Defines the 80-byte header that starts each protocol packet, together with the operation codes
 * it can carry. ToByte and FromByte write and read the fields in the same fixed order. The offset
 * fields point at sections of the packet such as controls, fonts, colors, grid rows and texts.
 * GetErrMsg uses nOffsetTexts, so it gives a meaningful result only after FromByte has filled that
 * field from the same packet.
 */
namespace  Fenmero.Structs
{
	/// <summary>
	/// Summary description for ProtoFld.
	/// </summary>
	internal class ProtoFld
	{
		//	 Request & Response Code
		public const int CODE_BOOT = 1;
		public const int CODE_QUIT = 2;
		public const int CODE_LOADDLG = 3;
		public const int CODE_UNLOADDLG = 4;
		public const int CODE_EXECEVENT = 5;
		public const int CODE_PUTFILE = 14;
		public const int CODE_GETFILE = 15;

		/// <summary>
		/// Same value as CODE_QUIT, so a switch on nOpCode cannot use both as case labels.
		/// </summary>
		public const int CODE_MSGBOX = 2;
		public const int CODE_TIMERSET =  6;
		public const int CODE_TIMERKILL = 7;

		public const int CODE_SETFRAME =  39;
		public const int CODE_SETJSCRIPT= 40;
		public const int CODE_FRAMECMD = 41;

		public const int CODE_GETPARAM = 43;
		public const int CODE_SETPARAM = 47;

		// The Size of Whole Structure
		public const int STRUCT_SIZE = 80;

		/// <summary>
		/// Header layout: 28 bytes of mixed fields up to nExecItems, then thirteen 4-byte ints from
		/// nOffsetFuncKey to nOffsetTexts, for 28 + 52 = 80.
		/// </summary>
		public short	    nStructSize	  = STRUCT_SIZE;

		public int		nOpCode	  = 0;		// operation code

		public uint		dwDlgID	  = 0;		// Dialog ID that has returned from server
		
		public short		nCtrlCurr = 0; 
		public short		nCtrlPrev = 0;
		public short		nCtrlNext = 0;
		public short		nDirection = 0;

		public int		nUnionVar = 0;	// Detailed Event code by Union

		public short		nExecCmd = 0;
		public int		nExecItems = 0;

		public int		nOffsetFuncKey = 0;
		public int		nOffsetComEvent = 0;
		public int		nOffsetControls = 0;
		public int		nControls = 0;
		public int		nOffsetFonts = 0;
		public int		nFonts = 0;
		public int		nOffsetColors = 0;
		public int		nColors = 0;
		public int		nOffsetGridCtrl = 0;
		public int		nGridRows = 0;

		public int		nMenuCmd =0;
		public int		nMenuItems =0;
		
		public int		nOffsetTexts = 0;

		public ProtoFld()
		{
		}

		public unsafe byte[] ToByte()
		{
			 
			byte[] byteOut = new byte[ProtoFld.STRUCT_SIZE];
			// Resets the size field so an outgoing header always declares 80 bytes, even if
			// FromByte loaded some other value.
			nStructSize = ProtoFld.STRUCT_SIZE;

			
			fixed( byte* p = byteOut )
			{
			   
			  int offset = 0;
			  *(short   *)( p + offset ) = nStructSize; offset += 2;
			  *(int   *)( p + offset ) = nOpCode; offset += 4;
			  *(int   *)( p + offset ) = (int)dwDlgID; offset += 4;
			  *(short   *)( p + offset ) = nCtrlCurr; offset += 2;
			  *(short   *)( p + offset ) = nCtrlPrev; offset += 2;
			  *(short   *)( p + offset ) = nCtrlNext; offset += 2;
			  *(short   *)( p + offset ) = nDirection; offset += 2;
			  *(int   *)( p + offset ) = nUnionVar; offset += 4;
			  *(short   *)( p + offset ) = nExecCmd; offset += 2;
			  *(int   *)( p + offset ) = nExecItems; offset += 4;
			  *(int   *)( p + offset ) = nOffsetFuncKey; offset += 4;
			  *(int   *)( p + offset ) = nOffsetComEvent; offset += 4;
			  *(int   *)( p + offset ) = nOffsetControls; offset += 4;
			  *(int   *)( p + offset ) = nControls; offset += 4;
			  *(int   *)( p + offset ) = nOffsetFonts; offset += 4;
			  *(int   *)( p + offset ) = nFonts; offset += 4;
			  *(int   *)( p + offset ) = nOffsetColors; offset += 4;
			  *(int   *)( p + offset ) = nColors; offset += 4;
			  *(int   *)( p + offset ) = nOffsetGridCtrl; offset += 4;
			  *(int   *)( p + offset ) = nGridRows; offset += 4;
			  *(int   *)( p + offset ) = nMenuCmd; offset += 4;
			  *(int   *)( p + offset ) = nMenuItems; offset += 4;
			  *(int   *)( p + offset ) = nOffsetTexts; offset += 4;
			}

			return byteOut;
		}

		public unsafe void FromByte( byte[] data)
		{

			fixed( byte* p = data )
			{
				int offset = 0;
				// The size field is taken as sent and is not checked against STRUCT_SIZE; the
				// remaining fields are still read at their fixed offsets.
				nStructSize = *(short*)( p + offset ); offset += 2;
				nOpCode = *(int*)( p + offset ); offset += 4;
				dwDlgID = *(uint*)( p + offset ); offset += 4;
				nCtrlCurr = *(short*)( p + offset ); offset += 2;
				nCtrlPrev = *(short*)( p + offset ); offset += 2;
				nCtrlNext = *(short*)( p + offset ); offset += 2;
				nDirection = *(short*)( p + offset ); offset += 2;
				nUnionVar = *(int*)( p + offset ); offset += 4;
				nExecCmd = *(short*)( p + offset ); offset += 2;
				nExecItems = *(int*)( p + offset ); offset += 4;
				nOffsetFuncKey = *(int*)( p + offset ); offset += 4;				
				nOffsetComEvent = *(int*)( p + offset ); offset += 4;
				nOffsetControls = *(int*)( p + offset ); offset += 4;
				nControls = *(int*)( p + offset ); offset += 4;
				nOffsetFonts = *(int*)( p + offset ); offset += 4;
				nFonts = *(int*)( p + offset ); offset += 4;
				nOffsetColors = *(int*)( p + offset ); offset += 4;
				nColors = *(int*)( p + offset ); offset += 4;
				nOffsetGridCtrl = *(int*)( p + offset ); offset += 4;
				nGridRows = *(int*)( p + offset ); offset += 4;
				nMenuCmd = *(int*)( p + offset ); offset += 4;
				nMenuItems = *(int*)( p + offset ); offset += 4;
				nOffsetTexts = *(int*)( p + offset ); offset += 4;
			}

		}

		public string GetErrMsg(  byte[] data  )
		{
			 
			// A negative offset means there is no text, which gives an empty string.
			if( nOffsetTexts >= 0 )
			{
				int nMsgLen = 0;
				// Counts bytes from nOffsetTexts to the zero terminator or the end of data; e.g.
				// bytes 'E', 'r', 'r', 0 starting at offset 80 give nMsgLen 3.
				for( int stIndex = nOffsetTexts; stIndex < data.Length && data[stIndex] != 0;
					++nMsgLen, ++stIndex ) ;
				byte[] errMsg  = new byte[ nMsgLen ];
				// Copies exactly the counted bytes, so the terminator is left out before decoding.
				Fenmero.MemOp.PackStruct.MemCopy(  data, nOffsetTexts,errMsg, 0, nMsgLen );
		  
				return Fenmero.MemOp.CvtAnsiToString.Cvt( errMsg ) ;
			}
			return "";
		}
	}
}
