using System;
using System.Net.Sockets;
using System.Text;

namespace mChat.Network
{
	/// <summary>
	/// Connections through a proxy: a socket already connected to host:port through the proxy,
	/// or null when the proxy refuses.
	/// </summary>
	public static class Proxies
	{
		/// <summary>SOCKS5 CONNECT (RFC 1928), with user/password login (RFC 1929) when given.</summary>
		public static Socket ConnectViaSocks5Proxy(string host, ushort port, string proxyHost, int proxyPort, string login, string password)
		{
			Socket s = Connect(proxyHost, proxyPort);
			bool auth = !String.IsNullOrEmpty(login);
			s.Send(auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] r = Receive(s, 2);
			if (r[0] != 5 || r[1] == 0xFF)
				return Refused(s);
			if (r[1] == 2)
			{
				byte[] u = Encoding.ASCII.GetBytes(login), p = Encoding.ASCII.GetBytes(password ?? "");
				byte[] req = new byte[3 + u.Length + p.Length];
				req[0] = 1;
				req[1] = (byte)u.Length;
				u.CopyTo(req, 2);
				req[2 + u.Length] = (byte)p.Length;
				p.CopyTo(req, 3 + u.Length);
				s.Send(req);
				if (Receive(s, 2)[1] != 0)
					return Refused(s);
			}
			byte[] h = Encoding.ASCII.GetBytes(host);
			byte[] c = new byte[7 + h.Length];
			c[0] = 5; c[1] = 1; c[2] = 0; c[3] = 3; c[4] = (byte)h.Length;
			h.CopyTo(c, 5);
			c[5 + h.Length] = (byte)(port >> 8);
			c[6 + h.Length] = (byte)port;
			s.Send(c);
			r = Receive(s, 5);
			if (r[1] != 0)
				return Refused(s);
			// The bound address: IPv4, domain (length in r[4]) or IPv6, then the port.
			int rest = (r[3] == 1 ? 3 : r[3] == 4 ? 15 : r[4]) + 2;
			Receive(s, rest);
			return s;
		}

		/// <summary>An HTTP CONNECT tunnel, with Basic authorization when a login is given.</summary>
		public static Socket ConnectViaHTTPProxy(string host, ushort port, string proxyHost, int proxyPort, string login, string password)
		{
			Socket s = Connect(proxyHost, proxyPort);
			string req = "CONNECT " + host + ":" + port + " HTTP/1.0\r\nHost: " + host + ":" + port + "\r\n";
			if (!String.IsNullOrEmpty(login))
				req += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(login + ":" + password)) + "\r\n";
			s.Send(Encoding.ASCII.GetBytes(req + "\r\n"));
			StringBuilder head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n"))
				head.Append((char)Receive(s, 1)[0]);
			string[] status = head.ToString().Split(' ');
			if (status.Length < 2 || status[1] != "200")
				return Refused(s);
			return s;
		}

		private static Socket Connect(string host, int port)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.Connect(host, port);
			return s;
		}

		private static Socket Refused(Socket s)
		{
			s.Close();
			return null;
		}

		private static byte[] Receive(Socket s, int count)
		{
			byte[] b = new byte[count];
			int got = 0;
			while (got < count)
			{
				int n = s.Receive(b, got, count - got, SocketFlags.None);
				if (n == 0)
					throw new SocketException((int)SocketError.ConnectionReset);
				got += n;
			}
			return b;
		}
	}
}
