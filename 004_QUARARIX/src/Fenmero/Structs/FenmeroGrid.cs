/*
 * Decodes one grid column description made of thirteen 2-byte fields followed by a header string.
 * The header is read from byte 26 up to the first zero byte or the end of data. Its length
 * therefore follows the data rather than MAX_GRIDHEADER, and the decoded text is kept in the
 * private sHeader.
 */
namespace Fenmero.Structs
{
	/// <summary>
	/// Summary description for FenmeroGrid.
	/// </summary>
	public class FenmeroGrid
	{
		//Grid Structure format
		public short nCtrlID = 0;
		public short nCtrlFlags;
		public short nType;
		public short nControlID;
		public short nAlign;
		public short nLen;
		public short nPackType;
		public short nIxForeColor;
		public short nIxBackColor;
		public short nLabelType;
		public short nLabelAlign;
		public short wLabelLen;
		public short nWidth;
		public char[] szHeader = new char[MAX_GRIDHEADER];

		private string sHeader;

		public unsafe void FromByte( byte[] data)
		{
			fixed( byte* p = data )
			{
				int offset = 0;

				this.nCtrlID = *(short*)( p + offset ); offset += 2;
				this.nCtrlFlags = *(short*)( p + offset ); offset += 2;
				this.nType = *(short*)( p + offset ); offset += 2;
				this.nControlID = *(short*)( p + offset ); offset += 2;
				this.nAlign = *(short*)( p + offset ); offset += 2;
				this.nLen = *(short*)( p + offset ); offset += 2;
				this.nPackType = *(short*)( p + offset ); offset += 2;
				this.nIxForeColor = *(short*)( p + offset ); offset += 2;
				this.nIxBackColor = *(short*)( p + offset ); offset += 2;
				this.nLabelType = *(short*)( p + offset ); offset += 2;
				this.nLabelAlign = *(short*)( p + offset ); offset += 2;
				this.wLabelLen = *(short*)( p + offset ); offset += 2;
				this.nWidth = *(short*)( p + offset ); offset += 2;

				int cnt = 0;
				int i = offset;
				// Stops at the terminator or at data.Length; with no zero byte, the rest of data
				// becomes the header.
				while(  i<data.Length && *( p + i ) != 0 )
				{
					cnt++;
					i++;
				} 
				byte[] szHeader1 = new byte[ cnt ];
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, szHeader1, 0, cnt );
				this.sHeader = Fenmero.MemOp.CvtAnsiToString.Cvt( szHeader1 );
			}
		}
		/// <summary>
		/// 13 × 2 bytes of fields + a 35-byte header slot = 61.
		/// </summary>
		public const int STRUCT_SIZE =61;
		public const int MAX_GRIDHEADER = 35;
	}


}
