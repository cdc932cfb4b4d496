/*
 * Opens a TCP connection to a host, retrying a set number of times with a pause between tries.
 * When m_Engine is 1 it first connects to the configured port, reads a port number sent as ASCII
 * text, closes that connection and then connects to the returned port; otherwise it connects to
 * the configured port directly. On success the public m_Socket, m_InStream and m_OutStream hold
 * the live connection for callers, and disconnectHost closes the socket. Connection failures are
 * logged through us_gen.uLog and reported as false or a zero port.
 */
using System;
using System.Text;

using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace obrenex
{
    public class GenAttach
    {
        int m_Port;
        String m_Host;
        int m_Engine;
        int m_iTryCount;
        int m_iTryWait;
        int m_iSocketTimeout;
        public TcpClient m_Socket;
        public NetworkStream m_InStream;
        public NetworkStream m_OutStream;

        public GenAttach(int Port, String Host, int Engine, int iTryCount, int iTryWait, int iSocketTimeout)
        {
            m_Port = Port;
            m_Host = Host;
            m_Engine = Engine;
            m_iTryCount = iTryCount;
            m_iTryWait = iTryWait;
            m_iSocketTimeout = iSocketTimeout;
        }

        /// <summary>
        /// hook up with basic or moving server
        /// </summary>
        public bool attachToHost()
        {
            // Example with m_iTryCount 3: tries run at counts 3, 2 and 1; after the second failure
            // the count drops to 1 and terminateFault turns true, so only the third try logs a
            // shutdown message.
            int trycount = m_iTryCount;
            bool terminateFault = false;
            bool st = false;

            try
            {
                // The do-while makes at least one attempt even when m_iTryCount is zero or
                // negative, and a wait follows every failed attempt, including the last.
                do
                {
                    st = attachHost(terminateFault);
                    if (st == true)
                    {
                        break;     // we are through, we are attached.
                    }
                    trycount--;
                    try
                    {
                        Thread.Sleep(m_iTryWait);
                    }
                    catch (Exception e)
                    {
                        us_gen.uLog.Log("X", "attachToHost: Server no longer responding, shutting down" + e.Message);
                        break;
                    }
                    if (trycount < 2)
                    {
                        terminateFault = true;
                    }
                } while (trycount > 0);
            }
            catch (Exception e)
            {
                us_gen.uLog.Log("X", "attachToHost: Other exception" + e.Message);
                return false;
            }
            // False here when every attempt failed or the wait was interrupted by an exception.
            return (st);
        }

        /// <summary>
        /// MultiEngine: es. UniServer: Gets a portnumber from fenmero fenbezo, connects to that port (new thread on host)
        /// </summary>
        private int GetNewPort(bool terminateFault)
        {
            int newPort = 0;
            try
            {
                // Temporary connection used only to learn the engine port; SendTimeout is in
                // milliseconds.
                TcpClient trySocket = new TcpClient(m_Host, m_Port);
                trySocket.SendTimeout = m_iSocketTimeout;
                NetworkStream tryInStream;
                tryInStream = trySocket.GetStream();
                newPort = receiveNewPort(tryInStream);
                us_gen.uLog.Log("new port=" + Convert.ToString(newPort));

                tryInStream.Close();
                trySocket.Close();

                // Zero means no port was received or it could not be parsed; attachHost treats it
                // as failure.
                if (newPort == 0)
                    us_gen.uLog.Log("S", "Multiengine: FENMERO returned a zero Port");
            }
            catch (System.IO.IOException e)
            {
                if (terminateFault)
                    us_gen.uLog.Log("X", "Could not attach to host, shutting down: (Host=" + m_Host + " Port=" + newPort + ") " + e.Message);
                newPort = 0;
            }

            us_gen.uLog.Log("D", "GenAttach engin port nr: " + newPort);
            return (newPort);
        }

        private bool attachHost(bool terminateFault)
        {
            // Starts as the configured port and is replaced by the engine port when m_Engine is 1.
            int upport = m_Port;                    // portnummer fenmeroPport
            try
            {
                if (m_Engine == 1)                 // if multiengine, es
                {
                    upport = GetNewPort(terminateFault);    // is hooked up at this point
                }

                if (upport == 0)
                    return false;                       //There was no more engins left! 

                // Opens the working connection; both stream fields are taken from GetStream on
                // this socket.
                m_Socket = new TcpClient(m_Host, upport); // 1) request socket wHost,wPort
                m_Socket.SendTimeout = m_iSocketTimeout;
                m_InStream = m_Socket.GetStream();      // 2) request output /inputstream
                m_OutStream = m_Socket.GetStream();
                m_OutStream.Flush();
            }
            catch (IOException e)
            {
                if (terminateFault)
                    us_gen.uLog.Log("X", "Could not attach to host within trycount, shutting down: (Host=" + m_Host + " Port=" + upport + ") " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                us_gen.uLog.Log("X", "Other exception in attachHost: (Host=" + m_Host + " Port=" + upport + ") " + e.Message);
                return false;
            }
            return true;
        }

        public int receiveNewPort(NetworkStream InStream)
        {
            try
            {
                Byte[] data = new Byte[100];

                // A single Read of up to 100 bytes, so the whole port number must arrive in one
                // read; Convert.ToInt32 accepts surrounding whitespace, so "5001\r\n" gives 5001,
                // while zero bytes or non-digits end in the general catch and return 0.
                Int32 bytes = InStream.Read(data, 0, data.Length);

                String decode = System.Text.Encoding.ASCII.GetString(data, 0, bytes);
                return Convert.ToInt32(decode);
            }
            catch (System.IO.IOException e)
            {
                us_gen.uLog.Log("X", "receiveNewPort: IOException " + e.Message);
                return 0;
            }
            catch (Exception e)
            {
                us_gen.uLog.Log("X", "receiveNewPort: NumberFormatException <" + e.Message + ">");
                return 0;
            }
        }

        public bool disconnectHost()
        {
            try
            {
                // Needs a prior successful attach; only the socket is closed and cleared, while
                // m_InStream and m_OutStream keep their references.
                m_Socket.Close();
                m_Socket = null;
            }
            catch (System.IO.IOException e)
            {
                us_gen.uLog.Log("X", "disconnectHost: IOException " + e.Message);
                return false;
            }

            return true;
        }
    }
}
