/*
 * Carries a request to load a program with its arguments and specs, packed into and read from a
 * fixed 470-byte block. On the wire nModalPort sits between the argument and specs slots rather
 * than in declaration order, and both ToByte and FromByte follow that wire order. FromByte fills
 * the string fields and then replaces the character arrays with the decoded text. After it runs,
 * the array lengths follow the text rather than the slot sizes.
 */
namespace Fenmero.Structs {
	/// <summary>
	/// Summary description for LoadDesc.
	/// </summary>
	internal class LoadDesc {

		public LoadDesc() {
		
		}

		public int  dwFlags = 0;
		public int  dwParentID = 0;
		public char[] szProgram = new char[ SHORT_PATH ];
		public char[] szArg		= new char[ MAX_ARGSTRING ];
		public char[] szSpecs   = new char[ MAX_SPECS ];
		public short	    nModalPort = 0;		//Port# for Inputbox,Openfilebox ...','MessageBox,...

		public unsafe byte[] ToByte()
		{
			byte[] byteOut = new byte[ LoadDesc.STRUCT_SIZE ];

			fixed( byte* p = byteOut )
			{
				int offset = 0;
				*(int*)( p + offset ) = dwFlags; offset += 4;
				*(int*)( p + offset ) = dwParentID; offset += 4;
				// Each string fills a fixed-width slot, so the next field always starts at the
				// same offset.
				Fenmero.MemOp.PackStruct.MemCopy( Fenmero.MemOp.CvtAnsiToString.Cvt( szProgram ), 0, byteOut, offset, SHORT_PATH ); offset += SHORT_PATH;
				Fenmero.MemOp.PackStruct.MemCopy( Fenmero.MemOp.CvtAnsiToString.Cvt( szArg ), 0, byteOut, offset, MAX_ARGSTRING ); offset += MAX_ARGSTRING;
				*(short*)( p + offset ) = nModalPort; offset += 2;
				Fenmero.MemOp.PackStruct.MemCopy( Fenmero.MemOp.CvtAnsiToString.Cvt( szSpecs ), 0, byteOut, offset, MAX_SPECS ); offset += MAX_SPECS;
			}

			return byteOut;
		}

		/// <summary>
		/// data must hold at least 470 bytes; the pointer reads and fixed-width copies all start
		/// from offset 0.
		/// </summary>
		public unsafe void FromByte( byte[] data)
		{
			byte[] sProgram = new byte[ SHORT_PATH ];
			byte[] sArgument = new byte[ MAX_ARGSTRING ];
			byte[] sSpecs = new byte[ MAX_SPECS ];
			fixed( byte* p = data )
			{
				int offset = 0;

				this.dwFlags = *(int*)( p + offset ); offset += 4;
				this.dwParentID = *(int*)( p + offset ); offset += 4;	
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, sProgram, 0, SHORT_PATH ); offset +=SHORT_PATH;
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, sArgument, 0, MAX_ARGSTRING );  offset +=MAX_ARGSTRING;
				this.nModalPort	= *(short*)( p + offset ); offset += 2;
				Fenmero.MemOp.PackStruct.MemCopy( data, offset, sSpecs, 0, MAX_SPECS );	offset +=MAX_SPECS;
			}

			this.sProgram = Fenmero.MemOp.CvtAnsiToString.Cvt( sProgram );
			this.sArgs = Fenmero.MemOp.CvtAnsiToString.Cvt( sArgument );
			this.sSpecs = Fenmero.MemOp.CvtAnsiToString.Cvt( sSpecs );

			this.szArg = this.sArgs.ToCharArray();
			this.szProgram = this.sProgram.ToCharArray();
			this.szSpecs = this.sSpecs.ToCharArray();
		}

		public const int SHORT_PATH = 60;
		public const int MAX_ARGSTRING = 150;
		public const int MAX_SPECS = 250;

		/// <summary>
		/// 4 + 4 + 60 + 150 + 2 + 250 = 470.
		/// </summary>
		public const int STRUCT_SIZE = 470;
		public string sProgram = "";
		public string sArgs = "";
		public string sSpecs = "";

	}
}
