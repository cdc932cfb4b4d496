// QuararixEngine: a plain stand-in for the dialog engine that 004_QUARARIX's Fenmero client
// (Fenmero.Connect: WTSSConnect, WTSEConnect) talks to. The real engine runs the application's
// dialog programs and cannot be had; this console program serves a few dialogs of its own
// (aspmain.d, aspsecond.d, asplist.d, and htlogin.d/asppda.d for phones and PDAs), written from what the
// client sends and reads. It computes its answers from what the user enters.
//
//   mono QuararixEngine.exe [--port 5000] [--users engine.ini]
//
// The broker listens on 127.0.0.1:port; each client that connects gets one engine session, a
// listener on the next free port above it (5001, 5002, ...), and that port number as its answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuararixEngine
{
	public class Engine
	{
		readonly TcpListener m_broker;
		readonly Dictionary<string, string> m_users;
		readonly HashSet<int> m_ports = new HashSet<int>();
		readonly int m_nBasePort;

		public Engine(int nPort, Dictionary<string, string> users)
		{
			m_users = users;
			m_broker = new TcpListener(IPAddress.Loopback, nPort);
			m_broker.Start();
			m_nBasePort = nPort;
		}

		public int Port { get { return ((IPEndPoint)m_broker.LocalEndpoint).Port; } }

		public static Dictionary<string, string> ReadUsers(string sFile)
		{
			var users = new Dictionary<string, string>();
			foreach (string line in File.ReadAllLines(sFile))
			{
				int n = line.IndexOf('=');
				if (line.TrimStart().StartsWith("#") || n <= 0) continue;
				users[line.Substring(0, n).Trim()] = line.Substring(n + 1).Trim();
			}
			return users;
		}

		public static int Main(string[] args)
		{
			int nPort = 5000;
			string sUsers = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine.ini");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port") nPort = int.Parse(args[i + 1]);
				else if (args[i] == "--users") sUsers = args[i + 1];
			}
			Engine e = new Engine(nPort, ReadUsers(sUsers));
			Console.WriteLine("QuararixEngine stand-in: broker on 127.0.0.1:{0}", e.Port);
			e.Run();
			return 0;
		}

		public void Start()
		{
			Thread t = new Thread(Run);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			m_broker.Stop();
		}

		public void Run()
		{
			while (true)
			{
				TcpClient c;
				try { c = m_broker.AcceptTcpClient(); }
				catch (SocketException) { return; }
				catch (ObjectDisposedException) { return; }
				try
				{
					using (c)
					{
						// The client sends 10 bytes and reads the session's port as ASCII digits.
						NetworkStream s = c.GetStream();
						s.ReadTimeout = 5000;
						byte[] req = new byte[10];
						for (int n = 0, r; n < req.Length && (r = s.Read(req, n, req.Length - n)) > 0; n += r) ;
						Session sess = OpenSession();
						byte[] ans = Wire.Ansi.GetBytes(sess.Port.ToString());
						s.Write(ans, 0, ans.Length);
					}
				}
				catch (IOException ex) { Console.WriteLine("broker: " + ex.Message); }
			}
		}

		Session OpenSession()
		{
			lock (m_ports)
			{
				for (int p = m_nBasePort == 0 ? 0 : m_nBasePort + 1; ; p++)
				{
					if (p != 0 && m_ports.Contains(p)) continue;
					TcpListener l = new TcpListener(IPAddress.Loopback, p);
					try { l.Start(); }
					catch (SocketException) { continue; }
					Session s = new Session(l, m_users, Close);
					m_ports.Add(s.Port);
					s.Start();
					Console.WriteLine("session {0} opened", s.Port);
					return s;
				}
			}
		}

		void Close(Session s)
		{
			lock (m_ports) m_ports.Remove(s.Port);
			Console.WriteLine("session {0} closed", s.Port);
		}
	}
}
