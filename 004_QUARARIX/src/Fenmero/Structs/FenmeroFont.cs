/*
 * Reads a 38-byte font record: a 2-byte id, a 32-byte face name, a 2-byte point size and 2-byte
 * flags. The face name bytes are decoded into sFamily once the pinned reads are done.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for FenmeroFont.
	/// </summary>
	public class FenmeroFont
	{
		public const int LF_FACESIZE  =32;
		/// <summary>
		/// Face name plus three 2-byte fields: 32 + 6 = 38.
		/// </summary>
		public const int STRUCT_SIZE = LF_FACESIZE+6;

		public short id = 0;
		public char[] szFamily = new char[LF_FACESIZE];
		public short    nPointSize = 0;
		public ushort	    wFlags=0;
		public string sFamily="";

		public unsafe void FromByte( byte[] data)
		{
			byte[] szFamily1 = new byte[ LF_FACESIZE ];
						
			fixed( byte* p = data )
			{
				int offset = 0;
				id = *(short*)( p + offset ); offset += 2;
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, szFamily1, 0, LF_FACESIZE );
				offset += LF_FACESIZE;
				nPointSize = *(short*)( p + offset ); offset += 2;
				wFlags = *(ushort*)( p + offset ); offset += 2;
			}

			this.sFamily = Fenmero.MemOp.CvtAnsiToString.Cvt( szFamily1 );
		}
	}
}
