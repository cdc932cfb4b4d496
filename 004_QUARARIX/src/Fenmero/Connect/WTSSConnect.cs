/*
 * Fetches a service message over short-lived TCP connections. Connect sends a block, reads up to
 * 256 bytes and parses them as a port. Connect6 sends "supp" that way, then connects to the
 * returned port, sends "6" in a 10-byte zero-padded block and returns the reply text minus its
 * 8-byte header. Failures go to m_sError and to the current session's error string.
 */
using System;
using System.Net.Sockets;
using Fenmero.Crypt;
using Fenmero.MemOp;
using Fenmero.Structs;

namespace Fenmero.Connect
{
	class WTSSConnect
	{
		const int HEADER_SIZE=8;

		public string m_sError;


		/// <summary>
		/// nErr is the callers' step counter (1 connect, 2 send, 3 read), or 99 for a service
		/// message. Code 1 here restarts nothing, but every call stores the text on the session.
		/// </summary>
		private void MakeErr( int nErr, string sMess, string server, int nPort )
		{
			m_sError = "";

			if( nErr == 1 )
			{ 
				m_sError = "Kontrollera att FENMERO-tjänsten är startad och att inställd IP-adress (" + server + ") och port (" + nPort + ") är korrekt inställda."; 
			}

			if( nErr == 2 )
			{
				m_sError = "Kunde skicka data till '" + server + ":" + nPort + "'.";
			}

			if( nErr == 3 )
			{
				m_sError = "Kunde läsas data från '" + server + ":" + nPort + "'.";
			}

			if( nErr == 99 )
			{
				m_sError = "Servicemeddelande från '" + server + ":" + nPort + "'.<BR>";
			}

			m_sError = m_sError + sMess;

			QUARARIX.Global.m_cCommon[QUARARIX.Global.GetSessionIndex()].m_session.SetErrorString(m_sError);
		}

		/// <summary>
		/// Output is nRecv bytes, with the body first and 8 zero bytes after it; no decryption.
		/// </summary>
		private byte[] RemoveHeader(byte[] btRecv, int nRecv)
		{
			byte[] btSend=new byte[nRecv];
			PackStruct.MemCopy(btRecv, HEADER_SIZE, btSend, 0, nRecv-HEADER_SIZE);
			return btSend;
		}

		public string Connect6(string server, int nPort)
		{
			int nErrF=1;
			TcpClient client = null;

			try
			{
				byte[] data = new byte[10];
				String message="supp";

				PackStruct.MemCopy(CvtAnsiToString.Cvt(message.ToCharArray()),0,data,0,message.Length);
			
				int fenmeroPort=Connect(server, nPort, data, false);

				// A port of 0 or below means the first exchange failed or returned 0, so no
				// message is fetched.
				if(fenmeroPort<=0)
				{
					return null;
				}

				client = new TcpClient(server, fenmeroPort); 

				data = new byte[10];
				message="6";
				PackStruct.MemCopy(CvtAnsiToString.Cvt(message.ToCharArray()),0,data,0,message.Length);

				NetworkStream stream = client.GetStream();
				nErrF++;
				stream.Write(data, 0, data.Length);

				data = new Byte[1024];

				nErrF++;
				int bytes = stream.Read(data, 0, data.Length);
				client.Close();

				String responseData = CvtAnsiToString.Cvt(RemoveHeader(data, bytes));

				return (responseData);
			} 

			catch (ArgumentNullException e) 
			{
				MakeErr(nErrF, e.Message, server, nPort); 
			}
			catch (SocketException e) 
			{
				MakeErr(nErrF, e.Message + " (Socketfel:" + e.ErrorCode + ")",  server, nPort); 
			}
			catch (System.IO.IOException e) 
			{
				client.Close();
				MakeErr(nErrF, e.Message, server, nPort); 
			}

			return null;
		}

		public int Connect(string server, int nPort, byte[] data, bool bConnect6)
		{
            int nEndPort=-1;
			int nErrF=1;
			TcpClient client = null;

			try
			{
				client = new TcpClient(server, nPort); 

				NetworkStream stream = client.GetStream();
				nErrF++;
				stream.Write(data, 0, data.Length);

				data = new Byte[256];

				nErrF++;
				int bytes = stream.Read(data, 0, data.Length);
				client.Close();

				String responseData = CvtAnsiToString.Cvt(data);
				
				try 
				{
					// nEndPort stays -1 when the text isn't a number.
					nEndPort=Convert.ToInt32(responseData);
				}
				catch(FormatException e)
				{
					MakeErr(nErrF, e.Message + " (Fel port nummer returnerad från FENMERO)", server, nPort); 
				}
			} 

			catch (ArgumentNullException e) 
			{
				MakeErr(nErrF, e.Message, server, nPort); 
			}
			catch (SocketException e) 
			{
				MakeErr(nErrF, e.Message + " (Socketfel:" + e.ErrorCode + ")", server, nPort); 
			}
			catch (System.IO.IOException e) 
			{
				client.Close();
				MakeErr(nErrF, e.Message, server, nPort); 
			}

			// A port of 0 with bConnect6 set runs Connect6 on the same port. Connect6 calls
			// Connect with false, so this goes no deeper. A message it returns is recorded with
			// code 99, and the result becomes -1.
			if(nEndPort==0 && bConnect6)
			{
				string connect6=Connect6(server, nPort);
				
				if(connect6!=null)
				{
					MakeErr(99, connect6, server, nPort);
					nEndPort=-1;
				}
			}

			return nEndPort;
		}
	}
}
