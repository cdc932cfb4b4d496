/*
 * Holds the settings sent when a session boots and packs them into a fixed 1118-byte block. ToByte
 * writes dwFlags as a 4-byte int. It then converts each character array with CvtAnsiToString.Cvt
 * and copies it into its own fixed-width slot, in declaration order. The size constants below set
 * both the array lengths and the slot widths, so they must stay in step with STRUCT_SIZE.
 */
namespace Fenmero.Structs {
	/// <summary>
	/// Summary description for BootDesc.
	/// </summary>

	internal class BootDesc {
		public int dwFlags = 0;

		/// <summary>
		/// Each array length matches the slot width ToByte reserves for it; a slot width that
		/// changes without the others shifts every later field in the block.
		/// </summary>
		public char[] szDataPath = new char[BootDesc.SHORT_PATH];
		public char[] szReportPath = new char[BootDesc.SHORT_PATH];
		public char[] szUserName = new char[BootDesc.MAX_LOGIN_USER];
		public char[] szPasswd = new char[BootDesc.MAX_LOGIN_PASSWD];

		public char[] szWorkDir = new char[BootDesc.MEDIUM_PATH];
		public char[] szWinDir = new char[BootDesc.MAX_PATH];
		public char[] szParams = new char[BootDesc.MAX_PATH];
		public char[] szLang = new char[BootDesc.MAX_LANG];
		public char[] szRemoteInf1 = new char[BootDesc.REMOTEINFO];
		public char[] szRemoteInf2 = new char[BootDesc.REMOTEINFO];

		public BootDesc() {
		}

		public unsafe byte[] ToByte()
		{
			byte[] byteOut = new byte[BootDesc.STRUCT_SIZE];

			// Pinning the buffer lets dwFlags be written straight into its first 4 bytes, in the
			// machine's native byte order.
			fixed (byte* p = byteOut) {
				int offset = 0;
				*((int*)(p + offset)) = dwFlags; offset += sizeof(int);
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szDataPath), 0, byteOut, offset, SHORT_PATH);  offset += SHORT_PATH;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szReportPath), 0, byteOut, offset, SHORT_PATH);  offset += SHORT_PATH;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szUserName), 0, byteOut, offset, MAX_LOGIN_USER); offset += MAX_LOGIN_USER;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szPasswd), 0, byteOut, offset, MAX_LOGIN_PASSWD); offset += MAX_LOGIN_PASSWD;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szWorkDir), 0, byteOut, offset, MEDIUM_PATH); offset += MEDIUM_PATH;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szWinDir), 0, byteOut, offset, MAX_PATH); offset += MAX_PATH;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szParams), 0, byteOut, offset, MAX_PATH); offset += MAX_PATH;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szLang), 0, byteOut, offset, MAX_LANG); offset += MAX_LANG;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szRemoteInf1), 0, byteOut, offset, REMOTEINFO); offset += REMOTEINFO;
				Fenmero.MemOp.PackStruct.MemCopy(Fenmero.MemOp.CvtAnsiToString.Cvt(this.szRemoteInf2), 0, byteOut, offset, REMOTEINFO); offset += REMOTEINFO;
			}
			return byteOut;
		}

		public const int SHORT_PATH  = 60;
		public const int MEDIUM_PATH  = 128;
		public const int	MAX_PATH = 260;

		public const int MAX_LOGIN_USER = 25;
		public const int MAX_LOGIN_PASSWD = 25;
		public const int MAX_LANG = 40;
		public const int REMOTEINFO = 128;

		/// <summary>
		/// Sum of the slots: 4 + 60 + 60 + 25 + 25 + 128 + 260 + 260 + 40 + 128 + 128 = 1118.
		/// </summary>
		public const int STRUCT_SIZE = 1118;
	}

   
}
