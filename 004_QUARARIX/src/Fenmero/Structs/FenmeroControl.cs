/*
 * Decodes a 30-byte control record plus its text from a separate text block, and also carries the
 * web controls built for it. FromByte first reads the fixed fields. When nTextOffset is not
 * negative, it takes the zero-terminated text starting at that index in textblock. Finally it sets
 * bVisible from the current session's device type. ToByte writes the same 30 fixed fields back in
 * the same order, without the text.
 */
namespace Fenmero.Structs
{
    using Fenmero.MemOp;
    using System.Web.UI.WebControls;
    using System.Web.UI;

	/// <summary>
	/// Summary description for FenmeroControl.
	/// </summary>
	public class FenmeroControl
	{
		public short    nType=0;
		public uint   nParentID=0;
		public short    nCtrlID=0;
		
		public short	x=0;
		public short	y=0;
		public short    cx=0;
		public short    cy=0;
		
		public int      dwFlags1=0;
		public short    nFont=0;
		public short    nClrb=0;
		public short    nClrf=0;
		public int      nTextOffset=0;

		public int nColSpan=0;
		public int nRowSpan=0;

		public string sText = "";

		public bool bModified = false;

		public short dwStateLow = 0;
		public short dwStateHigh = 0;

		public bool bVisible = true;

		public short nTableRow = 0;
		public short nTableCell = 0;

		public Control control = null;
		public TableRow[] spc_rows = null;
		public Table table = null;
		public TableCell cell;

		public int nCurSel = -1;

		public unsafe byte[] ToByte()
		{
			byte[] byteOut = new byte[ FenmeroControl.STRUCT_SIZE ];
			fixed( byte* p = byteOut )
			{
				int offset = 0;
				*(short * )( p + offset )  = nType; offset += 2;
				*(int * )( p + offset )	   = (int)nParentID; offset += 4;
				*(short * )( p + offset )  = nCtrlID; offset += 2;
				*(short * )( p + offset )  = x; offset += 2;
				*(short * )( p + offset )  = y; offset += 2;
				*(short * )( p + offset )  = cx; offset += 2;
				*(short * )( p + offset )  = cy; offset += 2;
				*(int * )( p + offset )    = dwFlags1; offset += 4;
				*(short * )( p + offset )  = nFont; offset += 2;
				*(short * )( p + offset )  = nClrb; offset += 2;
				*(short * )( p + offset )  = nClrf; offset += 2;
				*(int * )( p + offset )  = nTextOffset; offset += 4;
			}
			return byteOut;
		}

		public unsafe void FromByte( byte[] data, byte[] textblock)
		{
			fixed( byte* p = data )
			{
				int offset = 0;
				nType = *(short*)( p + offset ); offset += 2;
				// Read as unsigned here, while ToByte writes it back through an int cast that
				// keeps the same bits.
				nParentID =	*(uint*)( p + offset ); offset += 4;
				nCtrlID	= *(short*)( p + offset ); offset += 2;
				x = *(short*)( p + offset ); offset += 2;
				y = *(short*)( p + offset ); offset += 2;
				cx = *(short*)( p + offset ); offset += 2;
				cy = *(short*)( p + offset ); offset += 2;
				dwFlags1 = *(int*)( p + offset ); offset += 4;
				nFont = *(short*)( p + offset ); offset += 2;
				nClrb = *(short*)( p + offset ); offset += 2;
				nClrf = *(short*)( p + offset ); offset += 2;
				nTextOffset = *(int*)( p + offset ); offset += 4;
			}

			// A negative offset means no text, and sText keeps its previous value.
			if( nTextOffset >= 0 )
			{
				int nTextLen = 0;
				int idx;
				
						
				// Counts bytes up to the zero terminator or the end of textblock; e.g. offset 10
				// with bytes 'O', 'K', 0 from index 10 gives nTextLen 2.
				for( idx = nTextOffset; idx < textblock.Length && textblock[ idx ] != 0; ++nTextLen, ++idx ) ;

				byte[] text = new byte[ nTextLen ];

				Fenmero.MemOp.PackStruct.MemCopy( textblock, nTextOffset, text, 0, nTextLen );

				this.sText = Fenmero.MemOp.CvtAnsiToString.Cvt( text );
			}

			// On small devices only the hidden flag decides visibility; otherwise a control whose
			// ID is at or above LCBASEID is also hidden.
			int nSession = QUARARIX.Global.GetSessionIndex();
			if( QUARARIX.Global.m_cCommon[ nSession ].m_session.m_bSmallDevice )
				bVisible = !( ( dwFlags1 & QUARARIX.Generic.FLAGS_HIDDEN ) == QUARARIX.Generic.FLAGS_HIDDEN );
			else
				bVisible = ( dwFlags1 & QUARARIX.Generic.FLAGS_HIDDEN ) != QUARARIX.Generic.FLAGS_HIDDEN && nCtrlID < QUARARIX.Generic.LCBASEID;
		}

		/// <summary>
		/// 2 + 4 + 2 + 4 × 2 (x, y, cx, cy) + 4 + 3 × 2 (font and colors) + 4 = 30.
		/// </summary>
		public const int STRUCT_SIZE = 30;

    }
}
