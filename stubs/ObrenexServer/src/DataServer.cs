// ObrenexServer: a small working replacement for the data server that the obrenex page
// (005_obrenex + 006_obrenex, Migrated_udn_fenvodex through UniAttach) talks to. That server can't be had;
// this console program is written from what the page sends and what FenbezoReply/FenbezoParse read:
//  - a broker on 127.0.0.1:PORT (default 9100): a KeepConnection client sends "CMD:P     " and gets
//    "PORT:nnnn " for each such command on the same connection; any other client gets the ASCII port number
//    and the connection closes;
//  - requests on PORT+1 .. PORT+N (default 9101-9104), one connection a request: byte 0 (2 when the body is
//    encrypted with the page's UniCrypt and key literal) + 7 digits of the total length, then the body
//    "1\r" and "name=value\r" lines (cp1252). The reply has the same header and the body
//    "type\x01name=value\x01..." (2 result, 3 timeout, 4 error), answered from its data file (Database.cs).
// Start: mono stubs/ObrenexServer/bin/Debug/net48/ObrenexServer.exe [--port 9100] [--requests 4]
//        [--data FILE] [--budget MS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using obrenex;

namespace ObrenexServer
{
	public class DataServer
	{
		// The page's key literal (Migrated_udn_fenvodex.send/receive); the cipher is the page's UniCrypt.
		private const string CRYPT_KEY = "<CRYPT_KEY>";
		private static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

		private readonly Database m_db;
		private readonly int m_port;
		private readonly int m_requestPorts;
		private readonly List<TcpListener> m_listeners = new List<TcpListener>();
		private int m_next;
		private volatile bool m_stopped;
		public TextWriter Log = TextWriter.Null;

		public DataServer(Database db, int port, int requestPorts)
		{
			m_db = db;
			m_port = port;
			m_requestPorts = requestPorts;
		}

		public static void Main(string[] args)
		{
			int port = 9100, requests = 4, budget = 2000;
			string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "obrenex-data.txt");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = Int32.Parse(args[i + 1]); break;
					case "--requests": requests = Int32.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					case "--budget": budget = Int32.Parse(args[i + 1]); break;
					default: Console.Error.WriteLine("unknown option " + args[i]); return;
				}
			}
			Database db = Database.Load(data);
			db.Budget = budget;
			DataServer server = new DataServer(db, port, requests);
			server.Log = TextWriter.Synchronized(Console.Out);
			server.Start();
			Console.WriteLine("ObrenexServer (data server stand-in): broker 127.0.0.1:{0}, requests {1}-{2}, data {3}",
				port, port + 1, port + requests, data);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			Listen(m_port, ServeBroker);
			for (int i = 1; i <= m_requestPorts; i++)
				Listen(m_port + i, ServeRequest);
		}

		public void Stop()
		{
			m_stopped = true;
			foreach (TcpListener l in m_listeners)
				l.Stop();
		}

		private void Listen(int port, Action<TcpClient> serve)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			m_listeners.Add(listener);
			Thread accept = new Thread(() =>
			{
				while (!m_stopped)
				{
					TcpClient client;
					try
					{
						client = listener.AcceptTcpClient();
					}
					catch (Exception)
					{
						break;
					}
					Thread t = new Thread(() =>
					{
						try
						{
							serve(client);
						}
						catch (Exception e)
						{
							Log.WriteLine("port " + port + ": " + e.Message);
						}
						finally
						{
							client.Close();
						}
					});
					t.IsBackground = true;
					t.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
		}

		private int NextPort()
		{
			return m_port + 1 + (int)((uint)Interlocked.Increment(ref m_next) % (uint)m_requestPorts);
		}

		private void ServeBroker(TcpClient client)
		{
			NetworkStream s = client.GetStream();
			// A KeepConnection client speaks first; a plain one only reads its port.
			if (!client.Client.Poll(200000, SelectMode.SelectRead))
			{
				byte[] b = Encoding.ASCII.GetBytes(NextPort().ToString());
				s.Write(b, 0, b.Length);
				return;
			}
			byte[] cmd = new byte[10];
			while (ReadFull(s, cmd, 10) && Encoding.ASCII.GetString(cmd).StartsWith("CMD:P"))
			{
				byte[] b = Encoding.ASCII.GetBytes(("PORT:" + NextPort()).PadRight(10));
				s.Write(b, 0, b.Length);
			}
		}

		private void ServeRequest(TcpClient client)
		{
			client.ReceiveTimeout = 30000;
			NetworkStream s = client.GetStream();
			byte[] head = new byte[8];
			if (!ReadFull(s, head, 8))
				return;
			char first = (char)head[0];
			int total;
			string reply;
			if ((first != '\0' && first != '\u0002') || !Int32.TryParse(Encoding.ASCII.GetString(head, 1, 7), out total) || total < 8)
			{
				first = '\0';
				reply = m_db.ErrorReply(Database.BAD_PACKET, "bad packet header");
			}
			else
			{
				byte[] body = new byte[total - 8];
				if (!ReadFull(s, body, body.Length))
					return;
				string text = Cp1252.GetString(body);
				if (first == '\u0002')
					text = new UniCrypt().decrypt(CRYPT_KEY, text);
				reply = m_db.Answer(text, Log);
			}
			if (first == '\u0002')
				reply = new UniCrypt().encrypt(CRYPT_KEY, reply);
			byte[] outb = Cp1252.GetBytes(first + (reply.Length + 8).ToString("D7") + reply);
			s.Write(outb, 0, outb.Length);
			s.Flush();
		}

		private static bool ReadFull(Stream s, byte[] buf, int n)
		{
			int got = 0;
			while (got < n)
			{
				int r = s.Read(buf, got, n - got);
				if (r <= 0)
					return false;
				got += r;
			}
			return true;
		}
	}
}
