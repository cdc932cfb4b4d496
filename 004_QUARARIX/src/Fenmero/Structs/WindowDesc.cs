/*
 * Reads a 224-byte window description: font face and point size, title, size, colors, hidden flag,
 * style and two further text slots. The text slots are copied into byte arrays inside the pinned
 * block and decoded into the string fields afterwards. The flow layout flag is derived from the
 * style bits.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for WindowDesc.
	/// </summary>
	public class WindowDesc
	{
		/// <summary>
		/// 32 + 2 + 128 + 6 × 2 + 25 + 25 = 224.
		/// </summary>
		public const int STRUCT_SIZE = 224;  
		
		public const int LF_FACESIZE	=	32;
		public const int MAX_TITLE   =	128;
		public const int MAX_KRP_VERSION	=25;	// Reserved
		public const int MAX_IMAGE	=	25;	// Reserved

		private char[]   szFamily = new char[LF_FACESIZE];
		public short    nPointSize = 0;

		private char[] szTitle = new char[ MAX_TITLE ]; 
		public short  cx=0;
		public short  cy=0;
		public short    nClrb=0;
		public short    nClrf=0;
		public short    bHidden=0;
		public short    nStyle=0;
		private char[]	szVer = new char[MAX_KRP_VERSION];
		private char[]   szBkgImage = new char[MAX_IMAGE];
		public bool      bUseFlowLayout;
		
		public const int FLOWLAYOUT = 4;
		
		public string sFamily;
		public string sVer;
		public string sTitle;
		public string sBkgImage;

		/// <summary>
		/// data must hold at least 224 bytes; the reads start at offset 0 and the pointer reads are
		/// not bounds-checked.
		/// </summary>
		public unsafe void FromByte( byte[] data)
		{
			byte[]   szFamily1 = new byte[ LF_FACESIZE ];
			byte[]  szTitle1 = new byte[ MAX_TITLE ];

			byte[]  szVer1 = new byte[MAX_KRP_VERSION];
			byte[]   szBkgImage1 = new byte[ MAX_IMAGE ];
			
			fixed( byte* p = data )
			{
				int offset = 0;
				Fenmero.MemOp.PackStruct.MemCopy( data, offset,szFamily1, 0, LF_FACESIZE );
				offset += LF_FACESIZE;
				nPointSize = *(short*)( p + offset ); offset += 2;
				
				Fenmero.MemOp.PackStruct.MemCopy( data, offset,szTitle1, 0, MAX_TITLE );
				offset += MAX_TITLE;
				cx = *(short*)( p + offset ); offset += 2;
				cy = *(short*)( p + offset ); offset += 2;
				nClrb = *(short*)( p + offset ); offset += 2;
				nClrf = *(short*)( p + offset ); offset += 2;
				bHidden = *(short*)( p + offset ); offset += 2;
				nStyle = *(short*)( p + offset ); offset += 2;
				

				Fenmero.MemOp.PackStruct.MemCopy( data, offset,szVer1, 0, MAX_KRP_VERSION ); offset+=MAX_KRP_VERSION;
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, szBkgImage1, 0, MAX_IMAGE ); offset+=MAX_IMAGE;
			}
			
			this.sFamily = Fenmero.MemOp.CvtAnsiToString.Cvt( szFamily1 );
			this.sTitle = Fenmero.MemOp.CvtAnsiToString.Cvt(szTitle1);
			this.sVer = Fenmero.MemOp.CvtAnsiToString.Cvt( szVer1 );
			this.sBkgImage = Fenmero.MemOp.CvtAnsiToString.Cvt( szBkgImage1 );
			// True when bit value 4 is set in nStyle: nStyle 5 gives 5 & 4 = 4, which is true,
			// while nStyle 3 gives 0, which is false.
			bUseFlowLayout = ( (nStyle & FLOWLAYOUT) == FLOWLAYOUT );
		}
	}
}
