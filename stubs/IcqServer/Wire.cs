// Stand-in for the ICQ (OSCAR) server, used by the tests and for manual runs: byte helpers (FLAP, SNAC, TLV) and Main.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace mChat.Stubs
{
	/// <summary>Builds a packet body: W* write big-endian, L* little-endian (ICQ meta fields).</summary>
	class Pkt
	{
		MemoryStream ms = new MemoryStream();
		public int Length { get { return (int)ms.Length; } }
		public Pkt W8(int v) { ms.WriteByte((byte)v); return this; }
		public Pkt W16(int v) { return W8(v >> 8).W8(v); }
		public Pkt W32(uint v) { return W16((int)(v >> 16)).W16((int)v); }
		public Pkt L16(int v) { return W8(v).W8(v >> 8); }
		public Pkt L32(uint v) { return L16((int)v).L16((int)(v >> 16)); }
		public Pkt Raw(byte[] b) { ms.Write(b, 0, b.Length); return this; }
		public Pkt Bstr(string s) { byte[] b = Encoding.ASCII.GetBytes(s); return W8(b.Length).Raw(b); }
		public Pkt Tlv(int t, byte[] v) { return W16(t).W16(v.Length).Raw(v); }
		public Pkt Tlv16(int t, int v) { return W16(t).W16(2).W16(v); }
		public Pkt Tlv32(int t, uint v) { return W16(t).W16(4).W32(v); }
		/// <summary>ICQ string: LE16 length counting the NUL, the bytes, NUL.</summary>
		public Pkt Lnts(byte[] b) { return L16(b.Length + 1).Raw(b).W8(0); }
		public byte[] Bytes() { return ms.ToArray(); }
		public static Pkt Snac(int fam, int sub, uint reqid) { return new Pkt().W16(fam).W16(sub).W16(0).W32(reqid); }
	}

	/// <summary>Reads a packet body; reads past the end give zeros, so short packets never throw.</summary>
	class Rd
	{
		public byte[] B; public int P; public int End;
		public Rd(byte[] b) : this(b, 0, b.Length) { }
		public Rd(byte[] b, int start, int end) { B = b; P = start; End = Math.Min(end, b.Length); }
		public bool More { get { return P < End; } }
		public int U8() { if (P < End) return B[P++]; P++; return 0; }
		public int U16() { return (U8() << 8) | U8(); }
		public uint U32() { return ((uint)U16() << 16) | (uint)U16(); }
		public int L16() { return U8() | (U8() << 8); }
		public uint L32() { return (uint)L16() | ((uint)L16() << 16); }
		public byte[] Get(int n)
		{
			n = Math.Max(0, Math.Min(n, End - P));
			byte[] r = new byte[n]; Array.Copy(B, P, r, 0, n); P += n; return r;
		}
		public string Bstr() { return Encoding.ASCII.GetString(Get(U8())); }
		/// <summary>Big-endian TLV chain to the end of the reader.</summary>
		public Dictionary<int, byte[]> Tlvs()
		{
			var d = new Dictionary<int, byte[]>();
			while (End - P >= 4) { int t = U16(); d[t] = Get(U16()); }
			return d;
		}
	}

	static class Flap
	{
		public static byte[] Make(byte ch, ushort seq, byte[] body)
		{
			byte[] b = new byte[6 + body.Length];
			b[0] = 0x2A; b[1] = ch; b[2] = (byte)(seq >> 8); b[3] = (byte)seq;
			b[4] = (byte)(body.Length >> 8); b[5] = (byte)body.Length;
			Array.Copy(body, 0, b, 6, body.Length);
			return b;
		}

		/// <summary>Reads one FLAP; null on end of stream or a broken frame.</summary>
		public static byte[] Read(Stream s, out byte ch)
		{
			ch = 0;
			byte[] h = Full(s, 6);
			if (h == null || h[0] != 0x2A) return null;
			ch = h[1];
			return Full(s, (h[4] << 8) | h[5]);
		}

		static byte[] Full(Stream s, int n)
		{
			byte[] b = new byte[n];
			for (int got = 0; got < n; )
			{
				int r = s.Read(b, got, n - got);
				if (r <= 0) return null;
				got += r;
			}
			return b;
		}

		public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
		public static byte[] Unhex(string s)
		{
			byte[] b = new byte[s.Length / 2];
			for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
			return b;
		}

		/// <summary>Copies a big-endian TLV chain, leaving out one type.</summary>
		public static byte[] Strip(byte[] tlvs, int type)
		{
			Rd r = new Rd(tlvs); Pkt p = new Pkt();
			while (r.End - r.P >= 4) { int t = r.U16(); byte[] v = r.Get(r.U16()); if (t != type) p.Tlv(t, v); }
			return p.Bytes();
		}
	}

	static class Program
	{
		/// <summary>mono IcqServer.exe [accounts.txt (default: the one beside the exe)] [loginPort, 5190] [bosPort, any] [codepage, 1251]</summary>
		static int Main(string[] args)
		{
			string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
			var srv = new IcqServer(file, args.Length > 1 ? int.Parse(args[1]) : 5190, args.Length > 2 ? int.Parse(args[2]) : 0);
			if (args.Length > 3) srv.TextEncoding = Encoding.GetEncoding(int.Parse(args[3]));
			srv.Log = Console.WriteLine;
			srv.Start();
			Console.WriteLine("ICQ stand-in: login 127.0.0.1:" + srv.LoginPort + ", BOS 127.0.0.1:" + srv.BosPort + ", accounts " + file);
			// every change is saved at once, so the way to stop is Ctrl+C or kill
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
