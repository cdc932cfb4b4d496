/*
 * Packs protocol structures into byte packets and unpacks them from received buffers, always
 * through MemCopy, which bounds-checks and zero-pads. Outgoing packets put the ProtoFld header
 * first with the payload after it. Incoming buffers are read at offsets and counts held in a
 * ProtoFld, so ParseResult comes before the Get and Extract methods that take it.
 */
using System;
using System.Security.Cryptography;
using Fenmero.Structs;

namespace Fenmero.MemOp
{
	using QUARARIX;
	class PackStruct
	{
		/// <summary>
		/// Writes exactly count bytes into dst at dstIndex: what src can supply from srcIndex is
		/// copied, and the rest is zero-filled. Null arrays or a dstIndex outside 0..dst.Length are
		/// logged and nothing is written. Example: a 10-byte src, srcIndex 6 and count 8 copies 4
		/// bytes, then writes 4 zeros.
		/// </summary>
		unsafe public static void  MemCopy(byte[] src,int srcIndex,
			byte[] dst,long dstIndex, long count)
		{
			long i;
			byte* ps;
			byte* pd;

			if(src == null) 
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString("src == null ***************");
				return;
			}

			if(dst == null) 
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString("dst == null ***************");
				return;
			}

			if(dstIndex < 0 || dstIndex > dst.Length)
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString("dstIndex out of range ***************");
				return;
			}

			// A request that runs past dst is logged and shortened to the room left, so the write
			// stays inside the array.
			if(dst.Length < dstIndex + count )
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString("dst.Length < dstIndex + count ***************");
				Global.m_cCommon[Global.GetSessionIndex()].m_log.ErrorString(String.Format("{0} {1} {2}",dst.Length.ToString(),
					dstIndex.ToString(),count.ToString()));
				count = dst.Length - dstIndex;
			}

			// i is the number of bytes src can supply; a negative srcIndex or one past the end
			// gives 0, so only zero-filling happens.
			i = src.Length - (long) srcIndex;
			if(srcIndex < 0 || i < 0) i = 0;
			if(i > count) i = count;

			if(dst.Length <= 0 || src.Length <= 0) return;

			fixed(byte* pSrc = src, pDst = dst)
			{
				ps = pSrc;
				pd = pDst;
			
				pd += dstIndex;
				ps += srcIndex;
				for(int j=0;j<i;j++)
				{
					*pd++ = *ps++;
				}
				for(int j=(int)i;j<count;j++)
				{
					*pd++ = 0;
				}
			}
		}

		/// <summary>
		/// The boot packet is a fixed 1198-byte buffer holding the ProtoFld header, then BootDesc;
		/// bytes past both stay zero from allocation.
		/// </summary>
		public byte[] MakeBootPacket(ProtoFld p, BootDesc b)
		{
			byte[] s = new byte[1198];
			byte[] s1 = p.ToByte();
			byte[] s2 = b.ToByte();

			MemCopy(s1,0,s,0,ProtoFld.STRUCT_SIZE);
			MemCopy(s2,0,s,ProtoFld.STRUCT_SIZE,BootDesc.STRUCT_SIZE);

			return s;
		}

		public byte[] MakeDisconnectPacket(ProtoFld p)
		{
			byte[] s = new byte[ProtoFld.STRUCT_SIZE];
			byte[] s1 = p.ToByte();

			MemCopy(s1,0,s,0,ProtoFld.STRUCT_SIZE);

			return s;
		}
		/// <summary>
		/// nLow fills bits 0-15 and nHigh bits 16-31; 0x0001 and 0x0002 give 0x00020001, and an
		/// nHigh of 0x8000 or more yields a negative int.
		/// </summary>
		public static int MAKELONG(ushort nLow, ushort nHigh)
		{

			int nRet = nLow | (nHigh << 16);
			return nRet;
		}


		/// <summary>
		/// The channels are bytes 0, 1 and 2 of rgb: 0x00332211 gives R 0x11, G 0x22 and B 0x33.
		/// </summary>
		public static byte GetRValue(ulong rgb)
		{
			return (byte) (rgb);
		}

		public static byte GetGValue(ulong rgb)
		{
			return (byte) (((ushort) (rgb)) >> 8);
		}

		public static byte GetBValue(ulong rgb)
		{
			return (byte) ((ushort) ((rgb) >> 16));
		}	

		// Extracts the high 16 bits of 32-bit value
		public static  ushort HIWORD(uint nValue) 
		{ 
			return (ushort) ((nValue) >> 16); 
		}

		/// <summary>
		/// Lays out the ProtoFld header, the Event, one ControlData per control with bModified set,
		/// and then btTexts unchanged. Controls are walked twice, first to size the block and then
		/// to fill it, so both passes must use the same test. The header fields of p are
		/// overwritten before it is serialized.
		/// </summary>
		public byte [] MakeControlPacket(Fenmero.Structs.ProtoFld p, Fenmero.Structs.Event e,
			Fenmero.Structs.FenmeroControl[] controls, byte[] btTexts)
		{
			int nSize = 0;
			int nSizeData = 0;
			int nModified = 0;
			int i = 0;
			int j=0;

			// Without texts nSizeData stays 0, so the final copy writes nothing.
			if(btTexts != null) nSize = nSizeData = btTexts.Length;

			//count controls with a change requested
			if(controls != null )
			{
				for(j=0;j<controls.Length;j++)
				{
					if(controls[j].bModified)
					{
						nModified++;
					}
				}
			}

			ControlData cOne = new ControlData();
			byte[] btAllControls = new byte[nModified * ControlData.STRUCT_SIZE];

			i = 0;
			// make one big array
			if(controls != null )
			{
				for(j=0;j<controls.Length;j++)
				{
					if(controls[j].bModified)
					{
						cOne.nCtrlID = controls[j].nCtrlID;
						cOne.nTextOffset = controls[j].nTextOffset;
						cOne.dwState = MAKELONG(
							(ushort) controls[j].dwStateLow,
							(ushort) controls[j].dwStateHigh);

						MemCopy(cOne.ToByte(),0,btAllControls,
							i,ControlData.STRUCT_SIZE);
						i += ControlData.STRUCT_SIZE;
					}
				}
			}

			nSize += ProtoFld.STRUCT_SIZE;
			nSize += Event.STRUCT_SIZE;
			nSize += ControlData.STRUCT_SIZE * nModified;

			byte[] btPro = new byte[nSize];

			p.nOpCode = ProtoFld.CODE_EXECEVENT;
			p.nUnionVar = p.nStructSize = ProtoFld.STRUCT_SIZE;
			p.nControls = nModified;
			// Controls start right after the header and Event, and texts start right after the
			// controls; with 2 modified controls, texts begin at header + Event + 2 control
			// records.
			p.nOffsetControls = ProtoFld.STRUCT_SIZE+Event.STRUCT_SIZE;
			p.nOffsetTexts = ProtoFld.STRUCT_SIZE+Event.STRUCT_SIZE + i;
			MemCopy(p.ToByte(),0,btPro,0,ProtoFld.STRUCT_SIZE);
			MemCopy(e.ToByte(),0,btPro,ProtoFld.STRUCT_SIZE,Event.STRUCT_SIZE);
			MemCopy(btAllControls,0,btPro,p.nOffsetControls,
				i);
			MemCopy(btTexts,0,btPro,p.nOffsetTexts,nSizeData);

			return btPro;
		}
		/// <summary>
		/// Reads p.nControls ControlData records back to back from p.nOffsetControls; records past
		/// the end of btData come out zero-padded.
		/// </summary>
		public Fenmero.Structs.ControlData [] ExtractControls(Fenmero.Structs.ProtoFld p, byte[] btData)
		{
			Fenmero.Structs.ControlData[] ct = new Fenmero.Structs.ControlData[p.nControls];
			byte[] bt = new byte[ControlData.STRUCT_SIZE];
			int off = p.nOffsetControls;
			Fenmero.Structs.ControlData cd;

			for(int i=0;i<p.nControls;i++)
			{
				MemCopy(btData,off,bt,0,ControlData.STRUCT_SIZE);
				cd = new Fenmero.Structs.ControlData();
				cd.FromByte(bt);
				ct[i] = cd;
				off += ControlData.STRUCT_SIZE;
			}
			return ct;
		}
		public Fenmero.Structs.LoadDesc ExtractLoadPacket(Fenmero.Structs.ProtoFld p, byte[] btSrc)
		{
			Fenmero.Structs.LoadDesc l = new Fenmero.Structs.LoadDesc();
			byte[] bt = new byte[LoadDesc.STRUCT_SIZE];
			// The LoadDesc is read at the offset held in p.nExecCmd.
			MemCopy(btSrc,p.nExecCmd,bt,0,LoadDesc.STRUCT_SIZE);
			l.FromByte(bt);
			return l;
		}
		public byte[] MakeLoadPacket(Fenmero.Structs.ProtoFld p, Fenmero.Structs.LoadDesc l)
		{
			// The load packet is a fixed 550-byte buffer holding the header, then the LoadDesc;
			// the rest stays zero.
			byte[] bt = new byte[550];
			byte[] bt1 = p.ToByte();
			byte[] bt2 = l.ToByte();

			MemCopy(bt1,0,bt,0,ProtoFld.STRUCT_SIZE);
			MemCopy(bt2,0,bt,ProtoFld.STRUCT_SIZE,LoadDesc.STRUCT_SIZE);

			return bt;
		}
		/// <summary>
		/// Decodes the header from the start of a received buffer.
		/// </summary>
		public Fenmero.Structs.ProtoFld ParseResult(byte[] btResult)
		{
			Fenmero.Structs.ProtoFld p = new Fenmero.Structs.ProtoFld();

			p.FromByte(btResult);

			return p;
		}

		public Fenmero.Structs.WindowDesc GetWindow( 
			Fenmero.Structs.ProtoFld krp,
			byte[] btResult)
		{
			byte[] btWindowDesc = new byte[WindowDesc.STRUCT_SIZE];
			Fenmero.Structs.WindowDesc wD = new Fenmero.Structs.WindowDesc();

			// The window description sits at the offset stored in nUnionVar.
			MemCopy(btResult,
				krp.nUnionVar,
				btWindowDesc, 0, WindowDesc.STRUCT_SIZE);

			wD.FromByte(btWindowDesc);

			return wD;
		}

		/// <summary>
		/// Reads krp.nFonts records one after another from krp.nOffsetFonts.
		/// </summary>
		public Fenmero.Structs.FenmeroFont [] GetFonts( 
			Fenmero.Structs.ProtoFld krp,
			byte[] btResult)
		{
			Fenmero.Structs.FenmeroFont[] r = new Fenmero.Structs.FenmeroFont[krp.nFonts];
			byte[] btFontDesc = new byte[FenmeroFont.STRUCT_SIZE];
			int cnt= 0;

			for(int i=0;i<krp.nFonts;i++)
			{
				MemCopy(btResult,
				krp.nOffsetFonts+cnt,
			btFontDesc, 0, FenmeroFont.STRUCT_SIZE);

				Fenmero.Structs.FenmeroFont f = new Fenmero.Structs.FenmeroFont();
				f.FromByte(btFontDesc);
				r[i] = f;
				cnt += FenmeroFont.STRUCT_SIZE;
			}

			return r;
		}


		public Fenmero.Structs.FenmeroColor [] GetColors( 
			Fenmero.Structs.ProtoFld krp,
			byte[] btResult)
		{
			Fenmero.Structs.FenmeroColor[] r = 
				new Fenmero.Structs.FenmeroColor[krp.nColors];
			byte[] btColorDesc = new byte[ 
				FenmeroColor.STRUCT_SIZE];
			int cnt= 0;

			for(int i=0;i<krp.nColors;i++)
			{
				MemCopy(btResult,
					krp.nOffsetColors+cnt,
					btColorDesc, 0, FenmeroColor.STRUCT_SIZE);

				Fenmero.Structs.FenmeroColor wt = new Fenmero.Structs.FenmeroColor();
				wt.FromByte(btColorDesc);
				r[i] = wt;
				cnt += FenmeroColor.STRUCT_SIZE;
			}

			return r;
		}


		public Fenmero.Structs.FenmeroControl [] GetControls( 
			Fenmero.Structs.ProtoFld krp,
			byte[] btResult)
		{
			Fenmero.Structs.FenmeroControl[] r = 
				new Fenmero.Structs.FenmeroControl[krp.nControls];
			byte[] btControlDesc = new byte[FenmeroControl.STRUCT_SIZE];
			byte[] btControlTexts = null;
			int cnt= 0;
			// The text block runs from nOffsetTexts to the end of the buffer; if that is empty,
			// every control's FromByte receives null.
			int nTLen = btResult.Length - krp.nOffsetTexts;

			if(nTLen > 0)
			{
				btControlTexts = new byte[nTLen];
				MemCopy(btResult,krp.nOffsetTexts,btControlTexts,0,nTLen);
			}

			for(int i=0;i<krp.nControls;i++)
			{
				MemCopy(btResult,
					krp.nOffsetControls+cnt,
					btControlDesc, 0, FenmeroControl.STRUCT_SIZE);

				Fenmero.Structs.FenmeroControl wc = new Fenmero.Structs.FenmeroControl();
				wc.FromByte(btControlDesc,btControlTexts);
				r[i] = wc;
				cnt += FenmeroControl.STRUCT_SIZE;
			}

			return r;
		}

		/// <summary>
		/// Reads one FenmeroGrid record per grid row, one after another from nOffsetGridCtrl.
		/// </summary>
		public Fenmero.Structs.FenmeroGrid [] GetGridDesc( 
			Fenmero.Structs.ProtoFld krp,
			byte[] btResult)
		{
			Fenmero.Structs.FenmeroGrid[] r = 
				new Fenmero.Structs.FenmeroGrid[krp.nGridRows];
			byte[] bt = new byte[FenmeroGrid.STRUCT_SIZE];
			int cnt= 0;

			for(int i=0;i<krp.nGridRows;i++)
			{
				MemCopy(btResult,
					krp.nOffsetGridCtrl+cnt,
					bt, 0, FenmeroGrid.STRUCT_SIZE);

				cnt += FenmeroGrid.STRUCT_SIZE;

				Fenmero.Structs.FenmeroGrid wg = new Fenmero.Structs.FenmeroGrid();
				wg.FromByte(bt);
				r[i] = wg;
			}

			return r;
		}

		/// <summary>
		/// Decodes a 4-byte count in machine byte order at nTextOffset, followed by that many
		/// zero-terminated strings. A null buffer, or an offset that leaves no room for the count,
		/// yields an empty array.
		/// </summary>
		unsafe public static string [] ExtractListItems(int nTextOffset,
			byte[] btTexts)
		{
			string[] s;

			if(btTexts == null || nTextOffset < 0 || nTextOffset > btTexts.Length - 4)
				return new string[0];

			fixed(byte* p = btTexts)
			{
				int j =0;
				int i=0;
				j += nTextOffset;
				i = *((int*) (p+j));
				j += 4;
				s = new string[i];
				for(int c=0;c<i;c++)
				{
					int k = 0;
					int l = j;
					// A string ends at the next zero byte or at the end of the buffer, so an
					// unterminated last string stops at the array bound.
					while(l < btTexts.Length && *(p+l) != 0) 
					{
						k++;
						l++;
					}

					byte[] bt = new byte[k];
					MemCopy(btTexts,j,bt,0,k);
					string sConv = CvtAnsiToString.Cvt(bt);
					s[c] = sConv;
					// Skips the string and its terminator; once j is past the end, the remaining
					// items decode as empty strings.
					j += k+1;

				}

			}	
			return s;
		}

		/// <summary>
		/// Uses the same layout as ExtractListItems, but the count is of rows, so rows × nCols
		/// strings are returned flat in buffer order.
		/// </summary>
		unsafe public static string [] ExtractGridItems(int nTextOffset,
			byte[] btTexts, int nCols)
		{
			string[] s;

			if(btTexts == null || nTextOffset < 0 || nTextOffset > btTexts.Length - 4)
				return new string[0];

			fixed(byte* p = btTexts)
			{
				int j =0;
				int i=0;
				j += nTextOffset;
				i = *((int*) (p+j));
				j += 4;
				s = new string[i*nCols];
				for(int c=0;c<i*nCols;c++)
				{
					int k = 0;
					int l = j;
					while(l < btTexts.Length && *(p+l) != 0) 
					{
						k++;
						l++;
					}

					byte[] bt = new byte[k];
					MemCopy(btTexts,j,bt,0,k);
					string sConv = CvtAnsiToString.Cvt(bt);
					s[c] = sConv;
					j += k+1;

				}

			}	
			return s;
		}

		/// <summary>
		/// Decodes like ExtractListItems, except that 35 bytes after the count are skipped and a
		/// negative count gives an empty array.
		/// </summary>
		unsafe public static string [] ExtractComboItems(int nTextOffset,
			byte[] btTexts)
		{
			string[] s;

			if(btTexts == null || nTextOffset < 0 || nTextOffset > btTexts.Length - 4)
				return new string[0];

			fixed(byte* p = btTexts)
			{
				int j =0;
				int i=0;
				j += nTextOffset;
				i = *((int*) (p+j));
				j += 4;
				j += 35;
				if(i < 0) s = new string[0]; else s = new string[i];
				for(int c=0;c<i;c++)
				{
					int k = 0;
					int l = j;
					while(l < btTexts.Length && *(p+l) != 0) 
					{
						k++;
						l++;
					}

					byte[] bt = new byte[k];
					MemCopy(btTexts,j,bt,0,k);
					string sConv = CvtAnsiToString.Cvt(bt);
					s[c] = sConv;
					j += k+1;
				}

			}	
			return s;
		}
	}
}
