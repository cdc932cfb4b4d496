// QuararixEngine (stand-in for the dialog engine, see Program.cs): the packet framing and the
// byte layouts the Fenmero client parses (ProtoFld, WindowDesc, fonts, colours, controls, grid).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Fenmero.Structs;

namespace QuararixEngine
{
	static class Wire
	{
		// The key literal WTSEConnect encrypts with; the engine uses the same class and literal.
		const string CRYPT_KEY = "CRYPT_KEY_PLACEHOLDER";
		const int HEADER_SIZE = 8;
		public const byte FLAG_CRYPT = 0x02, FLAG_BLOCK = 0x20;
		public static readonly Encoding Ansi = Encoding.GetEncoding(28591);

		static byte[] ReadExact(Stream s, int nLen)
		{
			byte[] b = new byte[nLen];
			for (int n = 0, r; n < nLen; n += r)
				if ((r = s.Read(b, n, nLen - n)) <= 0) return null;
			return b;
		}

		// A packet: byte 0 flags, bytes 1-7 the payload length in ASCII digits, then the payload.
		public static byte[] Read(Stream s)
		{
			byte[] hdr = ReadExact(s, HEADER_SIZE);
			if (hdr == null) return null;
			int nLen = 0;
			for (int i = 1; i < HEADER_SIZE; i++)
				if (hdr[i] >= '0' && hdr[i] <= '9') nLen = nLen * 10 + hdr[i] - '0';
			byte[] data = ReadExact(s, nLen);
			if (data != null && (hdr[0] & FLAG_CRYPT) != 0)
				new Fenmero.Crypt.Crypt(CRYPT_KEY.ToCharArray()).DoCrypt(data, data.Length, Fenmero.Crypt.Crypt.CR_DECRYPT);
			return data;
		}

		public static void Write(Stream s, byte[] payload, bool bBlock)
		{
			byte[] pkt = new byte[HEADER_SIZE + payload.Length];
			Buffer.BlockCopy(payload, 0, pkt, HEADER_SIZE, payload.Length);
			Ansi.GetBytes(payload.Length.ToString().PadLeft(HEADER_SIZE, '0'), 0, HEADER_SIZE, pkt, 0);
			pkt[0] = (byte)(FLAG_CRYPT | (bBlock ? FLAG_BLOCK : 0));
			byte[] body = new byte[payload.Length];
			Buffer.BlockCopy(payload, 0, body, 0, body.Length);
			new Fenmero.Crypt.Crypt(CRYPT_KEY.ToCharArray()).DoCrypt(body, body.Length, Fenmero.Crypt.Crypt.CR_ENCRYPT);
			Buffer.BlockCopy(body, 0, pkt, HEADER_SIZE, body.Length);
			s.Write(pkt, 0, pkt.Length);	// one write: the client reads the packet in one go
		}

		public static string CStr(byte[] b, int nOff, int nMax)
		{
			if (nOff < 0 || nOff >= b.Length) return "";
			int n = 0;
			while (n < nMax && nOff + n < b.Length && b[nOff + n] != 0) n++;
			return Ansi.GetString(b, nOff, n);
		}
	}

	// Little-endian writer for the structures the client reads with pointer casts.
	class Pack
	{
		readonly MemoryStream m_ms = new MemoryStream();
		public int Pos { get { return (int)m_ms.Position; } }
		public Pack Bytes(byte[] b) { m_ms.Write(b, 0, b.Length); return this; }
		public Pack Short(int v) { return Bytes(BitConverter.GetBytes((short)v)); }
		public Pack Int(int v) { return Bytes(BitConverter.GetBytes(v)); }
		public Pack Fixed(string s, int n)
		{
			byte[] b = new byte[n];
			string t = s.Length < n ? s : s.Substring(0, n - 1);
			Wire.Ansi.GetBytes(t, 0, t.Length, b, 0);
			return Bytes(b);
		}
		public Pack CStr(string s) { return Bytes(Wire.Ansi.GetBytes(s)).Bytes(new byte[1]); }
		public byte[] ToArray() { return m_ms.ToArray(); }
	}
}
