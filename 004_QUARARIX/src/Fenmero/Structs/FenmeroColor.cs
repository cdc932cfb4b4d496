/*
 * Reads a 6-byte color record: a 2-byte id followed by a 4-byte color value, which the PackStruct
 * helpers then split into red, green and blue.
 */
using System;

using Fenmero.MemOp;
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for FenmeroColor.
	/// </summary>
	public class FenmeroColor
	{
		public short id = 0;
		public ulong clr = 0;
		public int red = 0;
		public int blue = 0;
		public int green = 0;

		public unsafe void FromByte( byte[] data )
		{
			fixed( byte* p = data )
			{
				int offset = 0;
				this.id = *(short*)( p + offset ); offset += sizeof( System.Int16 );
				// Only 4 bytes are read and widened, so the upper half of clr is always zero.
				this.clr = (ulong)( *(uint*)( p + offset ) ); offset += 4;
				this.red = PackStruct.GetRValue( this.clr );
				this.blue = PackStruct.GetBValue( this.clr );
				this.green = PackStruct.GetGValue( clr );
			}
		}
		public const int STRUCT_SIZE = 6;

	}
}
