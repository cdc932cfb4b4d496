/*
 * Packs a message and its two parameters into 12 bytes, written in the order wp, lp, uiMsg, each
 * as a native 4-byte int.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for Event.
	/// </summary>
	internal class Event
	{
		
		public Event()
		{
		}
		public int wp = 0;
		public int lp = 0;
		public int uiMsg= 0;

		/// <summary>
		/// Three 4-byte ints.
		/// </summary>
		public const int STRUCT_SIZE = sizeof(int)*3; 

		public unsafe byte[] ToByte()
		{
			byte[] byteOut = new byte[Event.STRUCT_SIZE];

			fixed( byte* p = byteOut )
			{
				int offset = 0;
				*(int*)( p + offset ) = wp; offset += sizeof( int );
				*(int*)( p + offset ) = lp; offset += sizeof( int );
				*(int*)( p + offset ) = uiMsg; offset += sizeof( int );
			}

			return byteOut;

		}


	}
}
