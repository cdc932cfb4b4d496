/*
 * Describes one control's position, size, state and text offset, and converts it to and from a
 * fixed 20-byte record. ToByte and FromByte walk the same field order with the same widths, so a
 * record written by one reads back unchanged through the other.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for ControlData.
	/// </summary>
	internal class ControlData
	{
		public short nCtrlID = 0;

		public int dwState = 0;
		public short x=0;
		public short y=0;
		public short cx=0;
		public short cy=0;


		public short intype=0;   // 控制項型態

		public int nTextOffset = 0;

		public unsafe byte[] ToByte()
		{
		  
			byte[] byteOut = new byte[ControlData.STRUCT_SIZE];

			fixed( byte* p = byteOut )
			{
				int offset = 0;

				*( short* )( p + offset ) = nCtrlID; offset += 2;
				*( int* )( p + offset ) = dwState; offset += 4;
				*(short*)( p + offset ) = x; offset += 2;
				*(short*)( p + offset ) = y; offset += 2;
				*(short*)( p + offset ) = cx; offset += 2;
				*(short*)( p + offset ) = cy; offset += 2;
				*(short*)( p + offset ) = intype; offset += 2;
				
				*( int* )( p + offset ) = nTextOffset; offset += 4;
			}

			return byteOut;

		}

		/// <summary>
		/// Reads the record from the start of data, which must hold at least STRUCT_SIZE bytes
		/// because pointer reads are not bounds-checked.
		/// </summary>
		public unsafe void FromByte( byte[] data)
		{
			fixed( byte* p = data )
			{
				int offset = 0;
				this.nCtrlID =  *(short*)( p + offset ); offset += 2;
				this.dwState =  *(int*)( p + offset ); offset += 4;
				this.x = *(short*)( p + offset ) ;offset+=2;
				this.y = *(short*)( p + offset );offset+=2;
				this.cx = *(short*)( p + offset ); offset+=2;
				this.cy = *(short*)( p + offset ); offset+=2;
				this.intype = *(short*)( p + offset ); offset+=2;
				this.nTextOffset =  *(int*)( p + offset ); offset += 4;
			}
		}

		/// <summary>
		/// 2 (nCtrlID) + 4 (dwState) + 5 × 2 (x, y, cx, cy, intype) + 4 (nTextOffset) = 20.
		/// </summary>
		public const int STRUCT_SIZE = 20;

		/// <summary>
		/// Single-bit masks, each tested against a state value with a bitwise AND.
		/// </summary>
		public const short CTRL_HIDDEN = 0x0001;
		public const short CTRL_DISABLED = 0x0002;
		public const short CTRL_SELMASK = 0x0004;		// Multiple Select Mode

		public const short CTRL_TABSTOP = 0x0200;
		public const short CTRL_READONLY = 0x0400;
		public const short CTRL_NUMERIC = 0x4000;

	}
}
