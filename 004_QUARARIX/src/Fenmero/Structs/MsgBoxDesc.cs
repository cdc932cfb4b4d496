/*
 * Reads a message box request: flags plus the message and title strings, each found by an offset
 * and ended by a zero byte.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for MsgBoxDesc.
	/// </summary>
	public class MsgBoxDesc
	{
		public int dwFlags;
		public string sTitle = "";
		public string sMsg = "";

		public MsgBoxDesc()
		{
		}

		public unsafe void FromByte( byte[] data )
		{
			fixed( byte* p = data )
			{
				int offset = 0;
				this.dwFlags = *(int*)( p + offset ); offset += 4;
				int nMsgOffset = *(int*)( p + offset ); offset += 4;
				int nTitleOffset = *(int*)( p + offset ); offset += 4;
				// The offsets count from the start of the whole packet, while data starts after
				// the 80-byte ProtoFld header; e.g. an offset of 92 becomes index 12, just past
				// the three 4-byte fields.
				nMsgOffset -= ProtoFld.STRUCT_SIZE;
				nTitleOffset -= ProtoFld.STRUCT_SIZE;

				int nLen = 0;
				while( p[ nMsgOffset + nLen ] != 0 )
					nLen++;
				byte[] text = new byte[ nLen + 1 ];
				Fenmero.MemOp.PackStruct.MemCopy( data, nMsgOffset, text, 0, nLen );
				this.sMsg = Fenmero.MemOp.CvtAnsiToString.Cvt( text );

				nLen = 0;
				while( p[ nTitleOffset + nLen ] != 0 )
					nLen++;
				text = new byte[ nLen + 1 ];
				Fenmero.MemOp.PackStruct.MemCopy( data, nTitleOffset, text, 0, nLen );
				this.sTitle = Fenmero.MemOp.CvtAnsiToString.Cvt( text );
			}
		}
	}
}
