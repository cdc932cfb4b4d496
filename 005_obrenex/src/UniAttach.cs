/*
 * Opens TCP connections to a server host and a second or support host, retrying up to m_iTryCount
 * times with m_iTryWait between tries. Each attachHost attempt first gets a port number from a
 * port source (GetNewPort or GetNewPort2) and then connects m_Socket to that port, setting
 * m_InStream and m_OutStream from it. In keep-connected mode the port request goes over the static
 * m_GlobalSocket, shared by every instance: the command "CMD:P     " is sent and the reply is
 * parsed from its sixth character. A static bBusy flag under m_BusyLock takes turns on that
 * socket. Otherwise a short-lived socket is opened and the whole reply is read as the number.
 * disconnectHost closes this instance's m_Socket, and closeDown closes the shared global socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web;
namespace obrenex {
    /// <summary>
    /// Anslutning mot FENMERO och applikationsserver.
    /// </summary>
    public class UniAttach {
        /// <summary>
        /// Set by every attachHost* method; m_InStream and m_OutStream both come from its
        /// GetStream().
        /// </summary>
        public TcpClient m_Socket;
        public NetworkStream m_InStream;
        public NetworkStream m_OutStream;
        private int m_Port;
        /// <summary>
        /// m_Host2 defaults to "" for the constructors that do not take a second host.
        /// </summary>
        private String m_Host, m_Host2 = "";
        private int m_SupportPort;
        /// <summary>
        /// Zero means no second host, so attachToHost1 does not fall back to attachToHost2.
        /// </summary>
        private int m_Port2;
        /// <summary>
        /// Value 1 makes attachHost2 ask GetNewPort2 for a port, and makes attachHostSupport refuse
        /// a zero support port.
        /// </summary>
        private int m_Engine;

        /// <summary>
        /// Number of attempts in each retry loop, the milliseconds slept between attempts, and the
        /// socket SendTimeout in milliseconds.
        /// </summary>
        private int m_iTryCount;
        private int m_iTryWait;
        private int m_iSocketTimeout;
        /// <summary>
        /// Only the constructor that takes bKeepConnected sets this; the others leave it false.
        /// </summary>
        private bool m_KeepConnected;
        /// <summary>
        /// Static, so every instance in the process shares this connection and closeDown on any
        /// instance closes it for all.
        /// </summary>
        private static TcpClient m_GlobalSocket;
        /// <summary>
        /// Taken by GetNewPort before it uses the global socket and cleared in its finally block;
        /// m_BusyLock guards only the check-and-set.
        /// </summary>
        private static bool bBusy;
        private static readonly object m_BusyLock = new object();

        /// <summary>
        /// Konstruktor         
        /// </summary>
        public UniAttach(int Port, String Host,
                         int Engine,
                         int iTryCount, int iTryWait, int iSocketTimeout) {

            m_Port = Port;
            m_Host = Host;
            m_Engine = Engine;
            m_iTryCount = iTryCount;
            m_iTryWait = iTryWait;
            m_iSocketTimeout = iSocketTimeout;
        }

        /// <summary>
        /// Konstruktor         2
        /// </summary>
        public UniAttach(int Port, String Host,
                         int Engine,
                         int iTryCount, int iTryWait, int iSocketTimeout,bool bKeepConnected) {

            m_Port = Port;
            m_Host = Host;
            m_Engine = Engine;
            m_iTryCount = iTryCount;
            m_iTryWait = iTryWait;
            m_iSocketTimeout = iSocketTimeout;

            m_KeepConnected=bKeepConnected;
        }

        /// <summary>
        /// Konstruktor         
        /// </summary>
         public UniAttach(int Port, String Host, int SupportPort,
                         int Port2, String Host2,
                         int Engine,
                         int iTryCount, int iTryWait, int iSocketTimeout) {

            m_Port = Port;
            m_Host = Host;
            m_SupportPort=SupportPort;
            m_Port2=Port2;
            m_Host2=Host2;
            m_Engine = Engine;
            m_iTryCount = iTryCount;
            m_iTryWait = iTryWait;
            m_iSocketTimeout = iSocketTimeout;
         }

        public void setPort(int Port) {
            m_Port = Port;
        }

        /// <summary>
        /// Search port on the original host and keep trying.
        /// TryCount,TryWait.
        /// </summary>
        public bool attachToHost() {
            // The do-while always makes at least one attempt. With m_iTryCount 3, attempts 1 and 2
            // run with bTerminateFault false. The count drops to 1 after the second failure, so
            // attempt 3 runs with the flag true and logs its failure, and then the loop ends at 0.
            // With m_iTryCount 1 the only attempt runs with the flag false.
            int iTryCount = m_iTryCount;
            bool bTerminateFault = false;
            bool rc = false;
            try {
                do {
                    rc = attachHost(bTerminateFault);
                    if (rc) break;
                    iTryCount--;
                    try {
                        System.Threading.Thread.Sleep(m_iTryWait);
                    } catch (Exception e1) {
                            udn_fenvodex.uLog.Log("X", "attachToHost: Server no longer responding, shutting down"+e1.Message);
                            break;
                    }
                    if (iTryCount < 2)
                        bTerminateFault = true;
                } while (iTryCount > 0);
            } catch (Exception e2) {
                    udn_fenvodex.uLog.Log("X", "attachToHost: Other exception "+e2.Message);
                    return false;
            }
            return rc;
        }

        /// <summary>
        /// Search port on the original host and keep trying.
        /// TryCount,TryWait.
        /// </summary>
        public bool attachToHost1() {
          udn_fenvodex.uLog.Log("attachToHost1()");
          int iTryCount = m_iTryCount;
          bool bTerminateFault = false;
          bool rc = false;
          try {
            do {
              rc = attachHost(bTerminateFault);
              if (rc)
                break;
              iTryCount--;
              try {
                  System.Threading.Thread.Sleep(m_iTryWait);
              } catch (Exception e1) {
                  udn_fenvodex.uLog.Log("X", "attachToHost: Server no longer responding, shutting down"+e1.Message);
                  break;
              }
              if (iTryCount < 2)
                bTerminateFault = true;
              // After the last failed attempt on the first host, a non-zero m_Port2 starts a full
              // retry loop on the second host, and its result is returned.
              if (iTryCount==0 && m_Port2 != 0) {
                rc=attachToHost2();
              }                                
            } while (iTryCount > 0);
          } catch (Exception e2) {
            udn_fenvodex.uLog.Log("X", "attachToHost: Other exception"+e2.Message);
            return false;
          }
          return rc;
        }

        public bool attachToHost2() {
          udn_fenvodex.uLog.Log("attachToHost2()");
          int iTryCount = m_iTryCount;
          bool bTerminateFault = false;
          bool rc = false;
          try {
            do {
              // Same retry pattern as attachToHost, but each attempt goes to the second host
              // through attachHost2.
              rc = attachHost2(bTerminateFault);
              if (rc)
                break;
              iTryCount--;
              try {
                  System.Threading.Thread.Sleep(m_iTryWait);
              } catch (Exception e1) {
                  udn_fenvodex.uLog.Log("X", "attachToHost: Server no longer responding, shutting down"+e1.Message);
                  break;
              }
              if (iTryCount < 2)
                bTerminateFault = true;
            } while (iTryCount > 0);
          } catch (Exception e2) {
            udn_fenvodex.uLog.Log("X", "attachToHost2: Other exception"+e2.Message);
            return false;
          }
          return rc;
        }

        /// <summary>
        /// Search port on the original host and keep trying.
        /// TryCount,TryWait.
        /// </summary>
        public bool attachToHostSupport() {
          int iTryCount = m_iTryCount;
          bool bTerminateFault = false;
          bool rc = false;
          try {
            do {
              // Same retry pattern, but no port is asked for; each attempt connects straight to
              // m_SupportPort.
              rc = attachHostSupport(bTerminateFault);
              if (rc)
                break;
              iTryCount--;
              try {
                  System.Threading.Thread.Sleep(m_iTryWait);
              } catch (Exception e1) {
                  udn_fenvodex.uLog.Log("X", "attachToHostSupport: Server no longer responding, shutting down"+e1.Message);
                  break;
              }
              if (iTryCount < 2)
                bTerminateFault = true;
            } while (iTryCount > 0);
          } catch (Exception e2) {
            udn_fenvodex.uLog.Log("X", "attachToHostSupport: Other exception"+e2.Message);
            return false;
          }
          return rc;
        }

        /// <summary>
        /// Get port number from GenEngine.   
        /// </summary>
        int GetNewPort(bool terminateFault) {
            // Returns the port to connect to, or 0 on any failure, which attachHost treats as a
            // failed attempt.
            int iPortNr = 0;
            int iTryCount = m_iTryCount;
            // Spins up to m_iTryCount times trying to claim bBusy, sleeping m_iTryWait between
            // tries; when the tries run out the code goes on anyway and sets bBusy itself.
            if(m_KeepConnected){
                do {
                    iTryCount--;
                    lock (m_BusyLock) {
                        if (!bBusy) {
                            bBusy = true;
                            break;
                        }
                    }
                    try {
                        // vänta på att socketen ska bli ledig
                        System.Threading.Thread.Sleep(m_iTryWait);
                    } catch (Exception e1) {
                            udn_fenvodex.uLog.Log("X", "GetNewPort: FENMERO no longer responding, shutting down"+e1.Message);
                            break;
                    }
                } while (iTryCount > 0);
            } 
            
            byte[] input1 = new byte[100];
            try {
                bBusy = true;
                // The shared socket is created on first use, or again when it is no longer
                // connected.
                if ((m_GlobalSocket==null || !m_GlobalSocket.Connected) && m_KeepConnected) { // Första gången global socket används, eller den är stängd
                    udn_fenvodex.uLog.Log("S", "i GetNewPort,  m_GlobalSocket SKA skapas");
                    m_GlobalSocket = new System.Net.Sockets.TcpClient(m_Host, m_Port);
                    if(m_KeepConnected)
                        // lämna SocketTimeout som default. Då dämpas nätverkstrafik i busy waiting.
                        m_GlobalSocket.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.KeepAlive,0);
                } else if (!m_KeepConnected){
                    // Vid inget KeepConnected initiala kontakten med
                    // FENMERO med vanlig socket. Detta för att inte kunna ha fler
                    // sockets på FENMERO och därmed applikationsfel.
                    try {
                        udn_fenvodex.uLog.Log("S", "i GetNewPort, skapar lokal socket");
                        // In non-keep-connected mode, a socket used only for this request reads up
                        // to 100 bytes, converts the whole decoded buffer to the port and is
                        // closed again.
                        System.Net.Sockets.TcpClient s = new System.Net.Sockets.TcpClient(m_Host, m_Port);
                        s.SendTimeout=m_iSocketTimeout;
			System.Net.Sockets.NetworkStream InStream = s.GetStream();
                        udn_fenvodex.uLog.Log("S", "i GetNewPort, ska göra 'InStream.read' nu!");                        
                        InStream.Read(input1, 0, input1.Length);
                        String szInput = System.Text.Encoding.UTF8.GetString(input1);
                        iPortNr = System.Convert.ToInt32(szInput);
                        udn_fenvodex.uLog.Log("S", "i GetNewPort, stänger lokal socket nu!");
                        s.Close();
                    } catch(System.IO.IOException e) {
                        udn_fenvodex.uLog.Log("X", "GetNewPort: IOException " + e.Message+" portnr: "+iPortNr);
                        return 0;
                    } catch(Exception e) {
                        udn_fenvodex.uLog.Log("X", "GetNewPort: NumberFormatException <" + e.Message + ">portnr: "+iPortNr);
                        return 0;
                    }
                }

                if(m_KeepConnected)// lämna SocketTimeout som default. Då dämpas nätverkstrafik i busy waiting.
                    try{
                        m_GlobalSocket.SendTimeout=m_iSocketTimeout; // ska finnas: Se commentar ovan
                    }catch(System.Exception e){
                        udn_fenvodex.uLog.Log("X", "m_GlobalSocket.setSoTimeout GetNewPort, m_iSocketTimeout = "
                            +m_iSocketTimeout+" (Host="+m_Host+" Port="+iPortNr+") "+e.Message);
                    }
                                
                try {
                    
                    if( m_KeepConnected){// kontakta FENMERO med global socket
                        System.IO.Stream InStream = m_GlobalSocket.GetStream();
			System.IO.Stream OutStream = m_GlobalSocket.GetStream();
                        String szOutput = "CMD:P     ";
                        byte[] output = System.Text.Encoding.UTF8.GetBytes(szOutput);
                        // If the write on the shared socket fails, a new one is opened, replaces
                        // m_GlobalSocket, and the command is sent once more.
                        try{
                            OutStream.Write(output, 0, szOutput.Length);
                        }catch (System.Exception){// vid fel, skapa socketen på nytt
                            udn_fenvodex.uLog.Log("S", "i GetNewPort,  skapar ny m_GlobalSocket eftersom gamla stängd");
                            m_GlobalSocket=new TcpClient(m_Host,m_Port);
                            m_GlobalSocket.SendTimeout=m_iSocketTimeout;
                            InStream=m_GlobalSocket.GetStream();
                            OutStream=m_GlobalSocket.GetStream();
                            OutStream.Write(output, 0, szOutput.Length);
                        }
                        InStream.Read(input1, 0, 10);                        
                        szOutput = System.Text.Encoding.UTF8.GetString(input1);
                        // Only 10 bytes are read; the first five characters are skipped and the
                        // rest is converted, and a format failure is logged and returns 0.
                        iPortNr = Convert.ToInt32(szOutput.Substring(5));
                    }
                } catch(System.IO.IOException e) {
                            udn_fenvodex.uLog.Log("X", "GetNewPort: IOException " + e.Message+" portnr: "+iPortNr);
                            return 0;
                } catch(Exception e) {
                            udn_fenvodex.uLog.Log("X", "GetNewPort: NumberFormatException <" + e.Message + ">portnr: "+iPortNr);
                            return 0;
                }
                
                // A zero port is only logged here; the caller sees 0 and counts the attempt as
                // failed.
                if (iPortNr == 0)
                    udn_fenvodex.uLog.Log(
                                     "S","Multiengine: FENMERO returned a zero Port");
            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "Could not attach to host in GetNewPort, shutting down: (Host=" + m_Host + " Port=" + iPortNr + ") " + e.Message);
                    iPortNr=0;
            } finally {
                // Runs on every exit, including the early returns of 0, so the shared socket is
                // released for the next caller.
                bBusy = false;
            }
            udn_fenvodex.uLog.Log("S", "i GetNewPort engin port nr: "+iPortNr);
            return iPortNr;
        }

        /// <summary>
        /// Get port number from GenEngine.   
        /// </summary>
        int GetNewPort1(bool terminateFault) {
            // Opens a new connection to m_Host:m_Port, reads the port with receiveNewPort1 and
            // closes the connection; no command is sent.
            int iPortNr = 0;
            try {
                System.Net.Sockets.TcpClient tcpc = new System.Net.Sockets.TcpClient(m_Host, m_Port);
                tcpc.SendTimeout=m_iSocketTimeout;
		System.Net.Sockets.NetworkStream INs = tcpc.GetStream();

                iPortNr = receiveNewPort1(INs);
                INs.Close();tcpc.Close();

                if (iPortNr == 0)
                    udn_fenvodex.uLog.Log(
                                     "S","Multiengine: FENMERO returned a zero Port");
            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "Could not attach to host, shutting down: (Host=" + m_Host + " Port=" + iPortNr + ") " + e.Message);
                    iPortNr=0;
            }
            udn_fenvodex.uLog.Log("D", "GenAttach engin port nr: "+iPortNr);
            return iPortNr;
        }

        /// <summary>
        /// Get port number from GenEngine.   
        /// </summary>
        int GetNewPort2(bool terminateFault) {
            // Same as GetNewPort1 but for m_Host2:m_Port2; attachHost2 uses it.
            int iPortNr = 0;
            try {
                System.Net.Sockets.TcpClient tcpc = new System.Net.Sockets.TcpClient(m_Host2, m_Port2);
                tcpc.SendTimeout=m_iSocketTimeout;
		System.Net.Sockets.NetworkStream INs = tcpc.GetStream();
                iPortNr = receiveNewPort1(INs);
                INs.Close();tcpc.Close();

                if (iPortNr == 0)
                    udn_fenvodex.uLog.Log(
                                     "S","Multiengine: FENMERO returned a zero Port");
            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "Could not attach to host2, shutting down: (Host2=" + m_Host2 + " Port2=" + iPortNr + ") " + e.Message);
                    iPortNr=0;
            }
            udn_fenvodex.uLog.Log("D", "GenAttach engin port nr: "+iPortNr);
            return iPortNr;
        }

        
        /// <summary>
        /// Försök ansluta till FENMERO.   
        /// </summary>
        bool attachHost(bool terminateFault) {
            // iPortNr starts at m_Port only so the log lines have a value; the port actually
            // connected to is the one from GetNewPort, on the same host.
            int iPortNr = m_Port;
            try {
                iPortNr = GetNewPort(terminateFault);
                if(iPortNr==0)
                    return false;
                m_Socket = new TcpClient(m_Host, iPortNr);
                m_Socket.SendTimeout = m_iSocketTimeout;
                
                m_InStream = m_Socket.GetStream();
                m_OutStream = m_Socket.GetStream();
                m_OutStream.Flush();

            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "Could not attach to host within trycount, shutting down: (Host=" + m_Host + " Port=" + iPortNr + ") " + e.Message);
                    return false;
            } catch(Exception e) {
                    udn_fenvodex.uLog.Log("X", "Other exception in attachHost: (Host=" + m_Host + " Port=" + iPortNr + ") " + e.Message);
                    return false;
            }
            try {
            // HttpContext.Current is null outside a web request, so the trace write is wrapped and
            // any error from it is ignored.
            HttpContext.Current.Trace.Write("Attached to host: " + m_Host + " " + iPortNr);
            } catch (Exception) {
            }
            return true;
        }

        /// <summary>
        /// Försök ansluta till andra FENMERO.   
        /// </summary>
        bool attachHost2(bool terminateFault) {
            int iPortNr = m_Port2;
            try {
                // The if covers only the GetNewPort2 call; with any other m_Engine value the code
                // connects to m_Port2 directly, and a zero there still returns false.
                if(m_Engine==1)
                    iPortNr = GetNewPort2(terminateFault);
                    if(iPortNr==0)
                        return false;
                m_Socket = new TcpClient(m_Host2, iPortNr);
                m_Socket.SendTimeout = m_iSocketTimeout;
                
                m_InStream = m_Socket.GetStream();
                m_OutStream = m_Socket.GetStream();
                m_OutStream.Flush();

            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "Could not attach to host2 within trycount (in attachHost2), shutting down: (Host2=" + m_Host2 + " Port=" + iPortNr + ") " + e.Message);
                    return false;
            } catch(Exception e) {
                    udn_fenvodex.uLog.Log("X", "Other exception in attachHost2: (Host2=" + m_Host2 + " Port2=" + iPortNr + ") " + e.Message);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Försök ansluta till supportport på FENMERO.   
        /// </summary>
        bool attachHostSupport(bool terminateFault) {
            try {
                // With m_Engine 1 and no support port, every attempt fails at once, so
                // attachToHostSupport only sleeps through its tries.
                if(m_Engine==1 && m_SupportPort==0)
                    return false;
                m_Socket = new TcpClient(m_Host, m_SupportPort);
                m_Socket.SendTimeout = m_iSocketTimeout;
                
                m_InStream = m_Socket.GetStream();
                m_OutStream = m_Socket.GetStream();
                m_OutStream.Flush();

            } catch(System.IO.IOException e) {
                    if(terminateFault)
                            udn_fenvodex.uLog.Log("X", "attachHostSupport, Could not attach to host within trycount, shutting down: (Host=" + m_Host + " Port=" + m_SupportPort + ") " + e.Message);
                    return false;
            } catch(Exception e) {
                    udn_fenvodex.uLog.Log("X", "Other exception in attachHostSupport: (Host=" + m_Host + " SupportPort=" + m_SupportPort + ") " + e.Message);
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Sätt port som den aktiva UniServer ska använda för kontakt med mig.
        /// </summary>
        public int receiveNewPort(System.Net.Sockets.NetworkStream InStream,System.Net.Sockets.NetworkStream OutStream) {
            // Reads a port from streams the caller supplies, using the same two formats as
            // GetNewPort: the plain number read straight away, or the "CMD:P     " command
            // followed by a reply parsed from its sixth character. Any failure is logged and gives
            // 0.
            try {
                byte[] input1 = new byte[100];
                String szOutput;
                if(!m_KeepConnected){
                    InStream.Read(input1, 0, input1.Length);
                    szOutput = System.Text.Encoding.UTF8.GetString(input1);
                    return Convert.ToInt32(szOutput);
                }else{
                    szOutput = "CMD:P     ";
                    byte[] output = System.Text.Encoding.UTF8.GetBytes(szOutput);
                    OutStream.Write(output, 0, szOutput.Length);

                    InStream.Read(input1, 0, input1.Length);
                    szOutput = System.Text.Encoding.UTF8.GetString(input1);
                    return Convert.ToInt32(szOutput.Substring(5));            
                }
            } catch(System.IO.IOException e) {
                    udn_fenvodex.uLog.Log("X", "receiveNewPort: IOException " + e.Message);
                    return 0;
            } catch(Exception e) {
                    udn_fenvodex.uLog.Log("X", "receiveNewPort: NumberFormatException <" + e.Message + ">");
                    return 0;
            }
        }

        /// <summary>
        /// Sätt port som den aktiva UniServer ska använda för kontakt med mig.
        /// </summary>
        public int receiveNewPort1(System.Net.Sockets.NetworkStream InStream) {
          try {
            byte[] input1 = new byte[100];
            // Only the iLength bytes actually read are decoded, as ASCII; a read of the four
            // characters "4021" gives 4021.
            int iLength = InStream.Read( input1, 0, input1.Length );
            string byteString = Encoding.ASCII.GetString( input1, 0, iLength ) ;            
            return Convert.ToInt32(byteString);
          } catch(System.IO.IOException e) {
            udn_fenvodex.uLog.Log("X", "receiveNewPort: IOException " + e.Message);
            return 0;
          } catch(Exception e) {
            udn_fenvodex.uLog.Log("X", "receiveNewPort: NumberFormatException <" + e.Message + ">");
            return 0;
          }
        }

        /// <summary>
        /// Koppla ner kontakten med applikationsserver.
        /// </summary>
        public bool disconnectHost() {
            // Closes this instance's socket and sets it to null, so one of the attach methods must
            // run again before the streams are used; only an IOException is caught and reported as
            // false.
            HttpContext.Current.Trace.Write("disconnectHost()");
            try {
                m_Socket.Close();
                m_Socket = null;
            } catch(System.IO.IOException e) {
                    udn_fenvodex.uLog.Log("X", "disconnectHost: IOException " + e.Message);
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Koppla ner kontakten med applikationsserver.
        /// </summary>
        public void closeDown() {
            // Setting the shared socket to null makes the next keep-connected GetNewPort on any
            // instance open a new one.
            try {
                m_GlobalSocket.Close();
                m_GlobalSocket = null;
            } catch(System.IO.IOException e) {
                udn_fenvodex.uLog.Log("X", "closeDown: IOException " + e.Message);
            }
        }
    }
}
