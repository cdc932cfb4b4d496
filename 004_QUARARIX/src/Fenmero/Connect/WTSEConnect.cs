/*
 * Runs a request and reply exchange with a server over TCP, and answers the server's callbacks in
 * between. Connect frames each payload with AddHeader: it encrypts the payload, then prepends an
 * 8-byte header holding a flag byte and the zero-padded length. It reads the answer with
 * ReceiveBuffered. While the answer's first byte has bit 0x20 set, Connect strips the header with
 * RemoveHeader and hands the body to ParseBlockCall, and the handler's result becomes the next
 * payload on the same stream. The handlers read and write per-session state in Global.m_cCommon,
 * files under the web application root and the current HTTP request's parameters.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using Fenmero.Crypt;
using Fenmero.MemOp;
using Fenmero.Structs;

namespace Fenmero.Connect
{
	using QUARARIX;
	class WTSEConnect
	{
		/// <summary>
		/// Every framed packet starts with these 8 bytes: a flag byte, then the decimal length
		/// digits that ReceiveBuffered parses.
		/// </summary>
		const int HEADER_SIZE=8;
		/// <summary>
		/// Stays -1 until SetPort is called; Connect opens a new TcpClient on m_sServer and this
		/// port unless a connection was kept open.
		/// </summary>
		private int m_nPort=-1;
		private string m_sServer="localhost";
		/// <summary>
		/// Used only after a WAITING_FOR_SERVICE socket error, when WTSSConnect.Connect6 is asked
		/// on this port for a service message.
		/// </summary>
		private int m_nServicePort=-1;
        /// <summary>
        /// MsgBox sets this. The next Connect then reuses m_client instead of opening a new
        /// connection, and resets the flag.
        /// </summary>
        private bool m_bKeepOpen = false;
        /// <summary>
        /// Connect waits in 250 ms steps while this is set, sets it itself and clears it after its
        /// try block.
        /// </summary>
        private bool m_bBusy = false;
        /// <summary>
        /// Static, so all instances share it. It is stamped after each successful exchange, and on
        /// a socket error its Diff decides whether the automatic logout message is given.
        /// </summary>
        private static FENMEROTime m_wtstime = new FENMEROTime(0);
        private TcpClient m_client;

		/// <summary>
		/// Filled by MakeErr whenever Connect returns null, so callers read the reason here.
		/// </summary>
		public string m_sError;

		public void SetPort( int nPort, int nServicePort )
		{
			m_nPort=nPort;
			m_nServicePort=nServicePort;
		}

		public void SetINetAddr(string sServer)
		{
			m_sServer=sServer;
		}

		/// <summary>
		/// btSend is passed to DoCrypt and then copied behind the header, so the caller's array is
		/// the one encrypted. Example: 123 payload bytes give "00000123", whose first character is
		/// replaced by the DATA_CRYPT flag, and the payload starts at offset 8, for a 131-byte
		/// packet.
		/// </summary>
		private byte[] AddHeader(byte[] btSend)
		{
			Crypt.Crypt crypt = new Crypt.Crypt("CRYPT_KEY_PLACEHOLDER".ToCharArray());
			byte[] btPacket = new byte[btSend.Length+HEADER_SIZE];
			byte[] btHeader;

			crypt.DoCrypt(btSend,btSend.Length,Crypt.Crypt.CR_ENCRYPT);

			string sHeader = btSend.Length.ToString();
			sHeader=sHeader.PadLeft(HEADER_SIZE,'0');
			btHeader=CvtAnsiToString.Cvt(sHeader.ToCharArray());
			// The flag overwrites the leading pad digit, so the length digits are read from byte 1
			// onward.
			btHeader[0]=Generic.DATA_CRYPT;
			
			PackStruct.MemCopy(btHeader, 0, btPacket, 0, btHeader.Length);
			PackStruct.MemCopy(btSend, 0, btPacket, HEADER_SIZE, btSend.Length);

			return btPacket;
		}

		/// <summary>
		/// Returns nRecv bytes, of which the first nRecv-8 hold the body and the last 8 stay zero.
		/// Decryption runs over the whole array, and only when the DATA_CRYPT bit is set in byte 0.
		/// </summary>
		private byte[] RemoveHeader(byte[] btRecv, int nRecv)
		{
			byte[] btSend=new byte[nRecv];
			bool bEncrypt=(btRecv[0]&Generic.DATA_CRYPT)==Generic.DATA_CRYPT;

			PackStruct.MemCopy(btRecv, HEADER_SIZE, btSend, 0, nRecv-HEADER_SIZE);

			if(bEncrypt)
			{
				Crypt.Crypt crypt = new Crypt.Crypt("CRYPT_KEY_PLACEHOLDER".ToCharArray());
				crypt.DoCrypt(btSend,btSend.Length,Crypt.Crypt.CR_DECRYPT);		
			}
			return btSend;

		}

		/// <summary>
		/// nErr picks a fixed prefix: 1 connect, 2 send, 3 read (Connect's nErrF), or 99 service
		/// message. Any other value, such as -1, leaves only sMess. Code 1 also restarts the
		/// current session.
		/// </summary>
		private void MakeErr( int nErr, string sMess, string server, int nPort )
		{
			m_sError = "";

			if( nErr == 1 )
			{
				m_sError = "Kunde inte ansluta till '" + server + ":" + nPort + "'.";
				Global.m_cCommon[Global.GetSessionIndex()].m_session.ReStart();
			}

			if( nErr == 2 )
			{
				m_sError = "Kunde skicka data till '" + server  + ":" + nPort + "'.";
			}

			if( nErr == 3 )
			{
				m_sError = "Kunde ej läsa data från '" + server  + ":" + nPort + "'.";
			}

			if( nErr == 99 )
			{
				m_sError = "Servicemeddelande från '" + server  + ":" + nPort + "'.<BR>";
			}

			m_sError = m_sError + sMess;
		}

        /// <summary>
        /// Reads until the header's length plus 8 bytes have arrived. nPacketSize starts at 99999
        /// only to keep the loop running until the first read supplies the header. The returned
        /// array is the whole buffer, so its Length can exceed the bytes received.
        /// </summary>
        private byte[] ReceiveBuffered(NetworkStream stream)
        {
            int nBufSize=5000;
            int nBytes = 0;
            int nBufPos = 0;

            int nPacketSize=99999;
            bool bFirstTime=true;
            string sPacketSize=null;

            byte[] Buf = new byte[nBufSize];

            while(nPacketSize+HEADER_SIZE>nBufPos && nBufSize>0)
            {
                nBytes=stream.Read(Buf,nBufPos,nBufSize);
                nBufPos+=nBytes;
                nBufSize-=nBytes;

                if(bFirstTime==true)
                { 
                    // The 8 bytes after the flag byte are copied into a zeroed 25-byte array, and
                    // every byte that isn't an ASCII digit is set to zero before conversion.
                    byte[] btHdr=new byte[25];
                    PackStruct.MemCopy(Buf, 1, btHdr, 0, 8);
                    for(int i=0;i<btHdr.Length;i++)
                    {
                        if(btHdr[i]<0x30 || btHdr[i]>0x39)
                            btHdr[i]=0x0;
                    }
                    sPacketSize=CvtAnsiToString.Cvt(btHdr);
                    nPacketSize=Convert.ToInt32(sPacketSize);
                    bFirstTime=false;
                }
      
                // A full buffer grows by 3000 bytes and keeps what was read. Example: a 6000-byte
                // body fills the first 5000, and the rest lands in the 8000-byte copy.
                if(nBufSize==0)
                {
                    byte[] newBuf=new byte[nBufPos+3000];
                    PackStruct.MemCopy(Buf, 0, newBuf, 0, nBufPos);
                    Buf=newBuf;
                    nBufSize=3000;
                }

            }

            return Buf;
        }

        private void MemCopy(byte[] src, int nOffsetSrc, byte[] dest, int nOffsetDest, int nLen)
        {
            for(int i=0; i < nLen; i++)
            {
                src[nOffsetSrc+i]=dest[nOffsetDest+i];
            }
        }

		/// <summary>
		/// The name field is FILE_NAME_LEN bytes at PROTO_SIZE+nOff; PutFile passes
		/// TCP_PACK_HDR_LEN and GetFile passes 0.
		/// </summary>
		private string ExtractTargetName(ProtoFld pRes, byte[] btResult, int nOff)
		{
            byte[] FileName=new byte[DataGlobal.FILE_NAME_LEN];
			PackStruct.MemCopy(btResult, DataGlobal.PROTO_SIZE+nOff, FileName, 0, DataGlobal.FILE_NAME_LEN);
			return CvtAnsiToString.Cvt(FileName);
		}

		/// <summary>
		/// Ensures the folder part of a backslash path exists. Example: "C:\app\data\x.bin" creates
		/// "C:\app\data" if missing. Returns false with no backslash or on a logged IOException;
		/// other exception types propagate.
		/// </summary>
		private bool DirCreate(string sComplete)
		{
			string sDir;
			bool bRes;
			int pos = sComplete.LastIndexOf("\\");
            // there shall be a start-dir!
            if (pos < 0)
                return false;

            sDir = sComplete.Substring(0,pos);

			System.IO.DirectoryInfo dir=new System.IO.DirectoryInfo(sDir);
			bRes=true;
			try
			{
				if(!dir.Exists)
					dir.Create();
			}
			catch(System.IO.IOException e)
			{
				Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
				bRes=false;
			}
			return bRes;
		}

		/// <summary>
		/// Saves server-sent data under the web application root. The size comes from nExecItems,
		/// and the data starts after the header, proto and name fields. nFonts of 0 creates or
		/// truncates the file; any other value appends at the end. The reply is a status ProtoFld
		/// followed by the saved name.
		/// </summary>
		private byte[] PutFile(ProtoFld pRes, byte[] btResult)
		{
            //Setup a pointer to the Root of the application
            string RootPath = System.Web.HttpContext.Current.Server.MapPath(null);

            byte[] BufRes = new byte[DataGlobal.PROTO_SIZE + DataGlobal.FILE_NAME_LEN];
            string source = "";
                                    
			string FilenameToSave=ExtractTargetName(pRes, btResult, DataGlobal.TCP_PACK_HDR_LEN);		
			ProtoFld pSendBack=new ProtoFld();

			if(FilenameToSave.Length<=0)
			{
				pSendBack.nCtrlCurr=(short)FF_CONTROLS.FILE_CANT_FIND_NAME;
			}
			else
			{		
				int nFileSize=pRes.nExecItems;
				int nFonts=pRes.nFonts;//fonts
			
				source=RootPath+"\\"+FilenameToSave;
				source.Trim();
		
				// This status stays in place when DirCreate fails.
				pSendBack.nCtrlCurr=(short)FF_CONTROLS.FILE_CANT_SAVE_LOCAL;
		
				if(DirCreate(source))
				{
					System.IO.FileStream file=null;
					try
					{
						if(nFonts==0)
							file = System.IO.File.Create(source);
						else
						{
							file= System.IO.File.OpenWrite(source);
							file.Seek(0, System.IO.SeekOrigin.End);
						}

						file.Write(btResult, DataGlobal.TCP_PACK_HDR_LEN + DataGlobal.PROTO_SIZE + DataGlobal.FILE_NAME_LEN, nFileSize);
						file.Close();
						pSendBack.nCtrlCurr=(short)FF_CONTROLS.FF_OK;
					}
					catch(System.UnauthorizedAccessException e)
					{
						Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                        pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_SAVE_NO_AUTH;
                    }
					catch(System.ArgumentException e)
					{
						Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                        pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_SAVE_BAD_NAME;
                    }
					catch(System.IO.IOException e)
					{
						Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                        pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_SAVE_UNKNOWN;
                    }
				}
			}
			
			byte[] btSend=pSendBack.ToByte();
			// On any failure the name sent back is empty, leaving only the zero byte after the
			// status.
			if(pSendBack.nCtrlCurr!=0)
				FilenameToSave="";

			byte[] nameBuffer=new byte[FilenameToSave.Length+1];
			PackStruct.MemCopy(CvtAnsiToString.Cvt(FilenameToSave.ToCharArray()),0,nameBuffer,0,FilenameToSave.Length);

			PackStruct.MemCopy(btSend, 0, BufRes, 0, DataGlobal.PROTO_SIZE);
			PackStruct.MemCopy(nameBuffer, 0, BufRes, DataGlobal.PROTO_SIZE, nameBuffer.Length);

			// Registered in every case, including an empty path when no name was found.
			Global.m_cCommon[Global.GetSessionIndex()].m_gen.AddTempFile(source);

			return BufRes;
		}

		/// <summary>
		/// Returns a ProtoFld whose nExecItems holds the file size, with the file bytes starting at
		/// TCP_PACK_HDR_LEN+PROTO_SIZE. Names are lower-cased. A name not containing the
		/// lower-cased root is taken relative to the root; otherwise it is used as given.
		/// </summary>
		private byte[] GetFile(ProtoFld pRes, byte[] btResult)
		{
            //Setup a pointer to the Root of the application
            string RootPath = System.Web.HttpContext.Current.Server.MapPath(null).ToLower();
          
            string source="";
            string FilenameToLoad = ExtractTargetName(pRes, btResult, 0).ToLower();		

			
            byte[] fileGot = null;
           
			ProtoFld pSendBack=new ProtoFld();

			// Find the filename
			if(FilenameToLoad.Length<=0)
			{
				pSendBack.nCtrlCurr=(short)FF_CONTROLS.FILE_CANT_FIND_NAME;
			}
			else
			{				
				// only process the running Path
                if (FilenameToLoad.IndexOf(RootPath) == -1)
                    source = RootPath + "\\" + FilenameToLoad;
                else
                    source = FilenameToLoad;

				source.Trim();

				pSendBack.nCtrlCurr=(short)FF_CONTROLS.FILE_CANT_OPEN;
		
				System.IO.FileStream file=null;
			
				try
				{	
					file= System.IO.File.OpenRead(source);	
				
					int nSizePutBy=5000;
					byte[] fileBuffer=new byte[nSizePutBy];
                    fileGot=new byte[file.Length];
                    long fileCurPos=0;
					pSendBack.nExecItems=(int)file.Length;

                    while(fileCurPos<file.Length)
                    {
                        // The last chunk is shortened. Example: a 12,000-byte file is read as
                        // 5000, 5000 and 2000 bytes.
                        if (nSizePutBy > (file.Length-fileCurPos))
                            nSizePutBy=(int)(file.Length-fileCurPos);


					file.Read(fileBuffer, 0, nSizePutBy);

                        PackStruct.MemCopy(fileBuffer, 0, fileGot,fileCurPos, nSizePutBy);
                        fileCurPos+=nSizePutBy;

                    }

                    file.Close();				
					pSendBack.nCtrlCurr=(short)FF_CONTROLS.FF_OK;

				}
                catch (System.UnauthorizedAccessException e)
                {
                    Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                    pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_OPEN_NO_ACCESS;
                }
                catch (System.ArgumentException e)
                {
                    Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                    pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_OPEN_BAD_NAME;
                }
                catch (System.IO.IOException e)
                {
                    Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString(e.Message);
                    pSendBack.nCtrlCurr = (short)FF_CONTROLS.FILE_CANT_OPEN_UNKNOWN;
                }

            }
            
            byte[] setSize = pSendBack.ToByte();

            byte[] btSend = new byte[DataGlobal.TCP_PACK_HDR_LEN + DataGlobal.PROTO_SIZE + pSendBack.nExecItems];
         
			PackStruct.MemCopy(setSize, 0, btSend, 0, DataGlobal.PROTO_SIZE);
            // When the open fails, fileGot stays null and only the status is copied.
            if (fileGot != null)
				PackStruct.MemCopy(fileGot, 0, btSend, DataGlobal.TCP_PACK_HDR_LEN + DataGlobal.PROTO_SIZE, fileGot.LongLength);

			Global.m_cCommon[Global.GetSessionIndex()].m_gen.AddTempFile(source);
			return btSend;
		}
		/// <summary>
		/// The parameter name is a TEXT_PARAM_SIZE-byte field right after the PROTO_SIZE header.
		/// </summary>
		private string ExtractParam(byte[] btResult)
		{
            byte[] ParamName = new byte[DataGlobal.TEXT_PARAM_SIZE];
            PackStruct.MemCopy(btResult, DataGlobal.PROTO_SIZE, ParamName, 0, DataGlobal.TEXT_PARAM_SIZE);
			return CvtAnsiToString.Cvt(ParamName);
		}
		/// <summary>
		/// Answers a server request for a named value with a ProtoFld followed by zero-terminated
		/// text. SIZE always answers from the session. Otherwise a value in the HTTP request wins.
		/// Without one, VER gives the assembly version, DLG on a small device gives "asppda.d", and
		/// CURWIDTH gives the phone width. Names are compared upper-cased.
		/// </summary>
		private byte[] GetParam(ProtoFld pRes, byte[] btResult)
		{
            byte[] BufRes;
			ProtoFld pSendBack=new ProtoFld();

			string requestedValue=ExtractParam(btResult);

            string target= System.Web.HttpContext.Current.Request.Params[requestedValue];    



			// 'Go Client'
			if(requestedValue.ToUpper()=="SIZE")
			{								
				target = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_sSize;
                BufRes = new byte[DataGlobal.PROTO_SIZE + target.Length + 1];
			}
			else if(target!=null)
			{
                if (requestedValue.ToUpper() == "DLG")
				{
					// Example: "new" or "new," becomes "", and "new,x.d" becomes "x.d". An empty
					// result falls back to "asppda.d" on small devices or "aspmain.d" otherwise.
					if(target=="new")
						target="";
					
					// Check the commands in the first comma
					int firstComma=target.IndexOf(',');
					if(firstComma!=-1 && target.Substring(0, firstComma)=="new")
					{
						target=target.Substring(firstComma+1);
					}
					
					if(target=="")
					{
						if(Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
							target="asppda.d";
						else
							target="aspmain.d";
					}

				}

                BufRes = new byte[DataGlobal.PROTO_SIZE + target.Length + 1];
			}
			// 'Go Client'
			else if(requestedValue.ToUpper()=="VER")
			{								
				target = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                BufRes = new byte[DataGlobal.PROTO_SIZE + target.Length + 1];
            }
    	    else if(requestedValue.ToUpper()=="DLG" && Global.m_cCommon[Global.GetSessionIndex()].m_session.m_bSmallDevice)
			{
				// We need some parameter
                target = "asppda.d";
                BufRes = new byte[DataGlobal.PROTO_SIZE + target.Length + 1];
			}
			else if(requestedValue.ToUpper()=="CURWIDTH")
			{
                target = Global.m_cCommon[Global.GetSessionIndex()].m_session.m_nPhoneWidth.ToString();
                BufRes = new byte[DataGlobal.PROTO_SIZE + target.Length + 1];
            }
			// bad request
			else
			{
				// Reply block parm must be ignored..
				pSendBack.nOpCode=-1;
                byte[] infoProto=pSendBack.ToByte();
                BufRes = new byte[DataGlobal.PROTO_SIZE + 1];
                PackStruct.MemCopy(infoProto, 0, BufRes, 0, DataGlobal.PROTO_SIZE);
				return BufRes;
			}

			if(target!=null)
			{
				byte[] targetNameBuf = new byte[target.Length+1];
                byte[] infoProto=pSendBack.ToByte();
                

            PackStruct.MemCopy(CvtAnsiToString.Cvt(target.ToCharArray()),0,targetNameBuf,0,target.Length);
				PackStruct.MemCopy(infoProto, 0, BufRes, 0, DataGlobal.PROTO_SIZE);
				PackStruct.MemCopy(targetNameBuf, 0, BufRes, DataGlobal.PROTO_SIZE, targetNameBuf.Length);
			}

			return BufRes;
		}
		/// <summary>
		/// nCtrlCurr selects PHONE_WIDTH or FONTSIZE; other types change nothing. nValue is parsed
		/// from sTag, and when sTag isn't an integer the current phone width is used. Example:
		/// "320" with PHONE_WIDTH sets the width to 320. The reply is always status 0.
		/// </summary>
		private byte[] SetParam(ProtoFld pRes, byte[] btResult)
		{
            ProtoFld pSendBack = new ProtoFld();

			string sTag=ExtractParam(btResult);
			string sSetTo=System.Web.HttpContext.Current.Request.Params[sTag];    

			int nServer=Global.GetSessionIndex();
			int nValue=0;
            if (!int.TryParse(sTag, out nValue))
                nValue = Global.m_cCommon[nServer].m_session.m_nPhoneWidth;



            switch((ESETTING_TYPE)pRes.nCtrlCurr)
			{
				case ESETTING_TYPE.PHONE_WIDTH:
					Global.m_cCommon[nServer].m_session.m_nPhoneWidth=nValue;
					break;
				case ESETTING_TYPE.FONTSIZE:
					Global.m_cCommon[nServer].m_session.m_nPhoneFontSize=nValue;
					break;
			}

			pSendBack.nCtrlCurr=0;
            byte[] BufSend= pSendBack.ToByte();
			return BufSend;
		}

		/// <summary>
		/// After MsgBox set m_bKeepOpen, this Connect call reuses the open socket to send the reply
		/// code.
		/// </summary>
		public byte[] ContinueEvent(uint dlgID, int nReplyCode)
		{
			ProtoFld pSend=new ProtoFld();
			pSend.nCtrlCurr=(short)nReplyCode;

			byte[] btSend=pSend.ToByte();
			return Connect(btSend);
		}

		/// <summary>
		/// Builds the session's MsgBoxDesc from the bytes starting at nUnionVar and raises
		/// m_bDoMsgBox. Setting m_bKeepOpen makes Connect stop its loop and leave the socket open,
		/// so the returned bytes are not sent.
		/// </summary>
		private byte[] MsgBox(ProtoFld pRes, byte[] btResult)
		{
			// Max 75*75 chars!!
			int nServer=Global.GetSessionIndex();
			
			byte[] BufRes=new byte[btResult.Length - DataGlobal.PROTO_SIZE];
			PackStruct.MemCopy(btResult, pRes.nUnionVar, BufRes, 0, btResult.Length-DataGlobal.PROTO_SIZE);

			Global.m_cCommon[nServer].m_session.m_msg=new MsgBoxDesc();
			Global.m_cCommon[nServer].m_session.m_msg.FromByte(BufRes);

			Global.m_cCommon[nServer].m_session.m_bDoMsgBox=true;
			m_bKeepOpen=true;

			return BufRes;
		}

		/// <summary>
		/// The frame number comes from nCtrlCurr and the size from nCtrlNext, overriding whatever
		/// FromByte read. SetFrameCmd below does the same without the size.
		/// </summary>
		private byte[] SetFrame(ProtoFld pRes, byte[] btResult)
		{
			SetFramesDesc sf=new SetFramesDesc();
			sf.FromByte(btResult);
			sf.nFrame=pRes.nCtrlCurr;
			sf.nSize=pRes.nCtrlNext;
			Global.m_cCommon[Global.GetSessionIndex()].m_session.AddFrame(sf);

            ProtoFld pSendBack = new ProtoFld();
			pSendBack.nCtrlCurr=0;
            byte[] BufSend = pSendBack.ToByte();

			return BufSend;
		}

		private byte[] SetFrameCmd(ProtoFld pRes, byte[] btResult)
		{
			SetFramesDesc sf=new SetFramesDesc();
			sf.FromByte(btResult);
			sf.nFrame=pRes.nCtrlCurr;

			Global.m_cCommon[Global.GetSessionIndex()].m_session.AddFrameCmd(sf);

            ProtoFld pSendBack = new ProtoFld();
			pSendBack.nCtrlCurr=0;
            byte[] BufSend = pSendBack.ToByte();

			return BufSend;
		}

		/// <summary>
		/// true sets the session timer to nExecItems; false passes -1.
		/// </summary>
		private byte[] SetTimerVal(ProtoFld pRes, byte[] btResult, bool bSetOrKill)
		{
			if(bSetOrKill)
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetTimerVal(pRes.nExecItems);
			else
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetTimerVal(-1);

            ProtoFld pSendBack = new ProtoFld();
			pSendBack.nCtrlCurr=0;
            byte[] BufSend = pSendBack.ToByte();

			return BufSend;
		}

		/// <summary>
		/// Dispatches on nOpCode. An error block becomes "curr/next/prev", for example "5/2/0",
		/// which is stored on the session and thrown for Connect's general catch. An unknown opcode
		/// is logged and returns null.
		/// </summary>
		private byte[] ParseBlockCall(byte[] btResult)
		{
            ProtoFld pRes = new ProtoFld();
			pRes.FromByte(btResult);

			Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString("** ParseBlockCall * "+pRes.nOpCode.ToString());

			if(pRes.nOpCode==(short)ERROR_BLOCKCALL.SYS_ERROR_BLOCKCALL)
			{
				m_sError=pRes.nCtrlCurr+"/"+pRes.nCtrlNext+"/"+pRes.nCtrlPrev;
				
				Global.m_cCommon[Global.GetSessionIndex()].m_session.SetErrorString(m_sError);

				throw new Exception(m_sError);
            }
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_MSGBOX)
			{
				return MsgBox(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_GET_PARAM)
			{
				return GetParam(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_SET_PARAM)
			{
				return SetParam(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_SET_FRAME)
			{
				return SetFrame(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_SET_FRAMECOM)
			{
				return SetFrameCmd(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_SET_TIMER)
			{
				return SetTimerVal(pRes, btResult, true);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_KILL_TIMER)
			{
				return SetTimerVal(pRes, btResult, false);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_GET_FILE)
			{
				return GetFile(pRes, btResult);
			}
			else if(pRes.nOpCode==(short)BLOCKTYPE.BLCK_PUT_FILE) 
			{
				return PutFile(pRes, btResult);
			}
            else
            {
				Global.m_cCommon[Global.GetSessionIndex()].m_log.LogString("Okänt ParseBlockCall!");
				return null;
			}

		}

        private byte[] HandleBlockCall(byte[] btRecv)
        {
            return ParseBlockCall(btRecv);
        }

        private void ThreadSleep()
        {
            System.Threading.Thread.Sleep(250);
        }


		/// <summary>
		/// Returns the reply body without its header, decrypted when flagged, or null with m_sError
		/// set. nErrF is 1 while connecting, 2 once connected and 3 after the first write, and
		/// rises by one per later write. It is 0 only on success, and the catch passes it to
		/// MakeErr to name the failing step.
		/// </summary>
		public byte[] Connect( byte[] btSend )
		{
            int nErrF = 1;
            byte[] btRecv = null;
			byte[] buffSend; 
			int nRecv = 0;
            bool bCont;
            NetworkStream stream;
            try
            {
                while (m_bBusy)
                {
                    // waiting til eventfunction i opend
                    ThreadSleep();
                }
                m_bBusy=true;
                if (!m_bKeepOpen)
                    m_client =
                        new TcpClient(m_sServer, m_nPort);
                else
                    m_bKeepOpen = false;

                nErrF++;

                bCont = true;
                do
                {
                    buffSend = AddHeader(btSend);
                    stream = m_client.GetStream();
                    stream.Write(buffSend, 0, buffSend.Length);
                    nErrF++;

                    btRecv = ReceiveBuffered(stream);

                    nRecv = btRecv.Length;
                    if (nRecv > HEADER_SIZE)
                    {
                        if ((btRecv[0] & 0x20) == 0x20)
                        {
                            // The handler's result is sent on the next pass; the loop ends on a
                            // plain reply or when a message box keeps the socket open.
                            btSend = HandleBlockCall(RemoveHeader(btRecv, nRecv));
                            if (m_bKeepOpen)
                                bCont=false;
                        }
                        else
                            bCont = false;
                    }
                    else
                        bCont = false;

                } while (bCont);

                nErrF = 0;

                // Stamps the time of the last good exchange for the logout check in the socket
                // catch.
                m_wtstime.SetTime();

                if (!m_bKeepOpen)
                    m_client.Close();

            }
            catch (SocketException e)
            {
                // The log is written only when a session index exists.
                int nServer = Global.GetSessionIndex();
                if (nServer != -1)
                  Global.m_cCommon[nServer].m_log.ErrorString(e.Message + " (Socketfel:" + e.ErrorCode + ")");

                // Autoutloggning @ 20 minuter
                if (m_wtstime.Diff() >= Generic.FENMERO_CONNECTION_TIMEOUT)
                    MakeErr(nErrF, "Du är automatiskt utloggad.", m_sServer, m_nPort);
                else
                {
                    // With WAITING_FOR_SERVICE the service port is asked for a message. A non-null
                    // answer is reported with code 99; otherwise the socket error is reported with
                    // the step code.
                    string connect6Err = null;
                    if (e.ErrorCode == (int)SOCKET_ERRORS.WAITING_FOR_SERVICE)
                    {
                        WTSSConnect tcpS = new WTSSConnect();
                        connect6Err = tcpS.Connect6(m_sServer, m_nServicePort);
                    }

                    if (connect6Err != null)
                        MakeErr(99, connect6Err, m_sServer, m_nPort);
                    else
                        MakeErr(nErrF, e.Message + " (Socketfel:" + e.ErrorCode + ")", m_sServer, m_nPort);
                }

            }
            catch (Exception e)
            {
                // Other exceptions, including the one thrown for error blocks, give m_sError with
                // no prefix.
                MakeErr(-1, e.Message, m_sServer, m_nPort);
            }
            m_bBusy=false;
            // Only a completed exchange returns data.
            if (nErrF == 0 && btRecv != null)
                return RemoveHeader(btRecv, nRecv);

            return null;
        }
    }
}
