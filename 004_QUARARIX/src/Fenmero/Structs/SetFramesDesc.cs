/*
 * Reads the zero-terminated text that follows the 80-byte ProtoFld header; data must include that
 * header, and only sText is filled.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for SetFramesDesc.
	/// </summary>
	public class SetFramesDesc
	{
		public int nFrame;
		public int nSize;
		public string sText = "";

		public SetFramesDesc()
		{
		}

		public unsafe void FromByte( byte[] data )
		{
			fixed( byte* p = data )
			{
				int nLen = 0;
				int nStart = ProtoFld.STRUCT_SIZE;
				while( p[ nStart + nLen ] != 0 )
					nLen++;
				// One byte larger than the text, so the decoded array ends with a zero byte.
				byte[] text = new byte[ nLen + 1 ];
				Fenmero.MemOp.PackStruct.MemCopy( data, nStart, text, 0, nLen );
				this.sText = Fenmero.MemOp.CvtAnsiToString.Cvt( text );
			}
		}
	}
}
