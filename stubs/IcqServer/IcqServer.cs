// Stand-in for the ICQ (OSCAR) server, used by the tests and for manual runs: accounts, saved state, login server, presence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace mChat.Stubs
{
	/// <summary>One line of the account file: uin;password;nick;first;last;email;city;state;phone;fax;street;cellular;zip;gender;age;auth</summary>
	public class Account
	{
		public string Uin, Password, Nick, First, Last, Email, City, State, Phone, Fax, Street, Cellular, Zip;
		/// <summary>0 not given, 1 female, 2 male.</summary>
		public int Gender;
		public int Age;
		/// <summary>The authorization byte of search results (1 = authorization required).</summary>
		public int Auth;
		internal int Line = -1;
		internal List<Item> Items = new List<Item>();

		internal static Account Parse(string line)
		{
			string[] f = line.Split(';');
			Array.Resize(ref f, Math.Max(f.Length, 16));
			Func<int, string> s = i => (f[i] ?? "").Trim();
			int n;
			return new Account { Uin = s(0), Password = s(1), Nick = s(2), First = s(3), Last = s(4), Email = s(5), City = s(6),
				State = s(7), Phone = s(8), Fax = s(9), Street = s(10), Cellular = s(11), Zip = s(12),
				Gender = int.TryParse(s(13), out n) ? n : 0, Age = int.TryParse(s(14), out n) ? n : 0, Auth = int.TryParse(s(15), out n) ? n : 0 };
		}

		internal string Format()
		{
			return string.Join(";", Uin, Password, Nick, First, Last, Email, City, State, Phone, Fax, Street, Cellular, Zip, Gender, Age, Auth);
		}
	}

	/// <summary>A server-stored contact list item (SSI): buddy 0, group 1, permit 2, deny 3, privacy settings 4.</summary>
	class Item
	{
		public string Name = ""; public int Gid, Iid, Type; public byte[] Tlv = new byte[0];
	}

	class OfflineMsg
	{
		public string To, From; public DateTime Time; public int Type; public byte[] Text;
	}

	/// <summary>
	/// A small OSCAR server for the ICQ client: login server (roasted password, BOS redirect with a
	/// cookie) and BOS server (SSI list, presence, messages, offline messages, ICQ meta requests).
	/// Accounts come from a text file; lists, offline messages and privacy are kept in the sibling
	/// ".state" file; a changed password is written back into the account file.
	/// </summary>
	public class IcqServer
	{
		internal readonly object Sync = new object();
		readonly string accountsFile, stateFile;
		List<string> lines = new List<string>();
		internal Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
		internal List<OfflineMsg> Offline = new List<OfflineMsg>();
		internal Dictionary<string, Session> Online = new Dictionary<string, Session>();
		Dictionary<string, string> cookies = new Dictionary<string, string>();
		HashSet<Socket> conns = new HashSet<Socket>();
		TcpListener login, bos;
		int loginPort, bosPort;

		public int LoginPort { get; private set; }
		public int BosPort { get; private set; }
		/// <summary>Code page of 8-bit text on the wire (nicks, info, offline messages); the client's settings_codepage.</summary>
		public Encoding TextEncoding { get; set; }
		/// <summary>false (default): the forms icqClient.cs reads: auth requests and "you were added" as channel-4
		/// messages (types 6 and 0x0C), auth replies as 13/0B; true: the standard SNACs 13/19, 13/1C and 13/1B.</summary>
		public bool AuthViaSsi { get; set; }
		/// <summary>Milliseconds waited before the login reply and before the BOS hello. On loopback icqClient's
		/// socket callbacks can lag behind the next packet (a late callback of the closed login socket
		/// then drops the BOS connection); this wait stands for the network time a real server has.</summary>
		public int LoginDelay { get; set; } = 100;
		/// <summary>Optional trace of what the server does.</summary>
		public Action<string> Log;

		public IcqServer(string accountsFile, int loginPort = 0, int bosPort = 0)
		{
			this.accountsFile = Path.GetFullPath(accountsFile);
			stateFile = Path.ChangeExtension(this.accountsFile, ".state");
			this.loginPort = loginPort; this.bosPort = bosPort;
			try { TextEncoding = Encoding.GetEncoding(1251); } catch { TextEncoding = Encoding.GetEncoding(28591); }
			Load();
		}

		public void Start()
		{
			bos = Listen(bosPort, s => new Session(this, s).Run());
			login = Listen(loginPort, ServeLogin);
			BosPort = ((IPEndPoint)bos.LocalEndpoint).Port;
			LoginPort = ((IPEndPoint)login.LocalEndpoint).Port;
		}

		public void Stop()
		{
			try { login.Stop(); } catch { }
			try { bos.Stop(); } catch { }
			DropAll();
		}

		/// <summary>Drops every connection; BOS users get a FLAP channel 4 first, which makes the client reconnect.</summary>
		public void DropAll()
		{
			lock (Sync)
			{
				foreach (Session s in Online.Values.ToList()) s.Kick();
				foreach (Socket s in conns) { try { s.Shutdown(SocketShutdown.Both); } catch { } try { s.Close(); } catch { } }
			}
		}

		/// <summary>The live account (null if unknown); for tests that look at the stored data.</summary>
		public Account GetAccount(string uin) { lock (Sync) return Find(uin); }
		public bool IsOnline(string uin) { lock (Sync) return Online.ContainsKey(uin); }
		/// <summary>Buddy uins in the stored contact list of uin.</summary>
		public string[] ListOf(string uin) { lock (Sync) return (Find(uin)?.Items ?? new List<Item>()).Where(i => i.Type == 0).Select(i => i.Name).ToArray(); }
		public int OfflineCount(string uin) { lock (Sync) return Offline.Count(m => m.To == uin); }
		/// <summary>Privacy mode 1..5 (TLV 0xCA of the permit/deny settings item), 0 for an unknown uin.</summary>
		public int PrivacyOf(string uin) { lock (Sync) return Find(uin) == null ? 0 : Privacy(Find(uin)); }

		internal void Say(string s) { Action<string> l = Log; if (l != null) l(DateTime.Now.ToString("HH:mm:ss.fff ") + s); }
		internal Account Find(string uin) { Account a; return uin != null && Accounts.TryGetValue(uin, out a) ? a : null; }
		internal Session SessionOf(string uin) { Session s; return uin != null && Online.TryGetValue(uin, out s) ? s : null; }

		TcpListener Listen(int port, Action<Socket> serve)
		{
			var l = new TcpListener(IPAddress.Loopback, port);
			l.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Socket s = l.AcceptSocket();
						new Thread(() => Serve(s, serve)) { IsBackground = true }.Start();
					}
				}
				catch { }
			}) { IsBackground = true }.Start();
			return l;
		}

		void Serve(Socket s, Action<Socket> serve)
		{
			lock (Sync) conns.Add(s);
			try { serve(s); }
			catch (Exception e) { if (!(e is IOException || e is SocketException || e is ObjectDisposedException)) Say("! " + e); }
			finally
			{
				lock (Sync) conns.Remove(s);
				try { s.Shutdown(SocketShutdown.Both); } catch { }
				try { s.Close(); } catch { }
			}
		}

		// ---- login server ----

		static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

		void ServeLogin(Socket s)
		{
			var ns = new NetworkStream(s);
			s.ReceiveTimeout = 30000;
			ushort seq = 1;
			s.Send(Flap.Make(1, seq++, new byte[] { 0, 0, 0, 1 }));
			byte ch;
			byte[] b = Flap.Read(ns, out ch);
			if (b == null || ch != 1) return;
			var t = new Rd(b, 4, b.Length).Tlvs();
			byte[] uinBytes = t.ContainsKey(1) ? t[1] : new byte[0];
			string uin = Encoding.ASCII.GetString(uinBytes);
			Pkt p = new Pkt().Tlv(1, uinBytes);
			lock (Sync)
			{
				Account a = Find(uin);
				string result = a == null ? "unknown uin" : !t.ContainsKey(2) || !PasswordOk(a, t[2]) ? "wrong password" : "ok";
				if (a == null) p.Tlv16(8, 0x07);
				else if (result != "ok") p.Tlv16(8, 0x05);
				else
				{
					byte[] cookie = new byte[256];
					using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(cookie);
					cookies[Flap.Hex(cookie)] = uin;
					p.Tlv(5, Encoding.ASCII.GetBytes("127.0.0.1:" + BosPort)).Tlv(6, cookie);
				}
				Say("login " + uin + ": " + result);
			}
			Thread.Sleep(LoginDelay);
			s.Send(Flap.Make(4, seq++, p.Bytes()));
			// The client says goodbye (channel 4), closes, and goes to the BOS address. Close only
			// after it did: icqClient has a read pending on this socket, and a 0-byte read (our FIN)
			// would flip its header flag, which the BOS connection shares.
			while (Flap.Read(ns, out ch) != null) { }
		}

		bool PasswordOk(Account a, byte[] roasted)
		{
			string pw = a.Password.Length > 8 ? a.Password.Substring(0, 8) : a.Password;
			byte[] want = TextEncoding.GetBytes(pw);
			if (want.Length != roasted.Length) return false;
			for (int i = 0; i < want.Length; i++) if ((roasted[i] ^ Roast[i % 16]) != want[i]) return false;
			return true;
		}

		internal Account TakeCookie(byte[] cookie)
		{
			string k = Flap.Hex(cookie), uin;
			if (!cookies.TryGetValue(k, out uin)) return null;
			cookies.Remove(k);
			return Find(uin);
		}

		internal void Attach(Session s)
		{
			Session old = SessionOf(s.Uin);
			if (old != null) { Say(s.Uin + " logged in again, dropping the old session"); old.Kick(); Detach(old); }
			Online[s.Uin] = s;
		}

		internal void Detach(Session s)
		{
			if (SessionOf(s.Uin) != s) return;
			Online.Remove(s.Uin);
			s.Ready = false;
			Refresh(s.Uin);
			Say(s.Uin + " offline");
		}

		// ---- presence and privacy ----

		internal static bool InList(Account a, int type, string uin) { return a.Items.Exists(i => i.Type == type && i.Name == uin); }

		/// <summary>TLV 0xCA of the permit/deny settings item: 1 all, 2 nobody, 3 permit list, 4 all but the deny list, 5 buddy list.</summary>
		internal static int Privacy(Account a)
		{
			Item it = a.Items.Find(i => i.Type == 4);
			if (it == null) return 1;
			byte[] v; new Rd(it.Tlv).Tlvs().TryGetValue(0xCA, out v);
			return v != null && v.Length > 0 ? v[0] : 1;
		}

		/// <summary>May uin reach (see, message) the owner of account a, by a's privacy mode?</summary>
		internal static bool Allowed(Account a, string uin)
		{
			switch (Privacy(a))
			{
				case 2: return false;
				case 3: return InList(a, 2, uin);
				case 4: return !InList(a, 3, uin);
				case 5: return InList(a, 0, uin);
				default: return true;
			}
		}

		internal static bool CanSee(Session w, Session t)
		{
			if (t == null || !t.Ready || !t.Announced || (t.Status & 0xFFFF) == 0xFFFF) return false;
			if (t.Invisible.Contains(w.Uin) || !Allowed(t.Acc, w.Uin)) return false;
			if ((t.Status & 0x0100) != 0) return InList(t.Acc, 2, w.Uin) || t.Visible.Contains(w.Uin);
			return true;
		}

		/// <summary>Brings what watcher w is shown about uin up to date (03/0B online with status, 03/0C offline).</summary>
		internal void Update(Session w, string uin)
		{
			if (!w.Ready || uin == w.Uin) return;
			Session t = SessionOf(uin);
			bool see = (w.Buddies.Contains(uin) || InList(w.Acc, 0, uin)) && CanSee(w, t);
			uint old;
			bool shown = w.Shown.TryGetValue(uin, out old);
			if (see && (!shown || old != t.Status))
			{
				w.Shown[uin] = t.Status;
				w.Send(t.UserInfo(Pkt.Snac(3, 0x0B, 0)));
			}
			else if (!see && shown)
			{
				w.Shown.Remove(uin);
				w.Send(Pkt.Snac(3, 0x0C, 0).Bstr(uin).W16(0).W16(1).Tlv16(1, 0x0050));
			}
		}

		/// <summary>Everyone online gets what they may now see of uin.</summary>
		internal void Refresh(string uin) { foreach (Session w in Online.Values.ToList()) Update(w, uin); }

		/// <summary>w gets what it may now see of everyone it watches.</summary>
		internal void RefreshWatcher(Session w)
		{
			var uins = new HashSet<string>(w.Buddies);
			uins.UnionWith(w.Acc.Items.Where(i => i.Type == 0).Select(i => i.Name));
			uins.UnionWith(w.Shown.Keys);
			foreach (string u in uins) Update(w, u);
		}

		// ---- offline messages ----

		internal void Store(string to, string from, int type, byte[] text)
		{
			Offline.Add(new OfflineMsg { To = to, From = from, Time = DateTime.UtcNow, Type = type, Text = text });
			Save();
			Say("stored offline message " + from + " -> " + to);
		}

		// ---- files ----

		void Load()
		{
			lines = File.ReadAllLines(accountsFile, Encoding.UTF8).ToList();
			for (int i = 0; i < lines.Count; i++)
			{
				string l = lines[i].Trim();
				if (l == "" || l.StartsWith("#")) continue;
				Account a = Account.Parse(l);
				a.Line = i;
				Accounts[a.Uin] = a;
			}
			if (File.Exists(stateFile))
				foreach (string l in File.ReadAllLines(stateFile, Encoding.UTF8))
				{
					string[] f = l.Split(new[] { ';' }, 7);
					Account a = f.Length > 1 ? Find(f[1]) : null;
					if (f[0] == "item" && f.Length == 7 && a != null)
						a.Items.Add(new Item { Type = int.Parse(f[2]), Gid = int.Parse(f[3]), Iid = int.Parse(f[4]), Tlv = Flap.Unhex(f[5]), Name = f[6] });
					else if (f[0] == "msg" && f.Length == 6)
						Offline.Add(new OfflineMsg { To = f[1], From = f[2], Time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(f[3])),
							Type = int.Parse(f[4]), Text = Flap.Unhex(f[5]) });
				}
			// every account has the permit/deny settings item (privacy "allow all")
			foreach (Account a in Accounts.Values)
				if (!a.Items.Exists(i => i.Type == 4))
					a.Items.Add(new Item { Type = 4, Iid = 0x7FFE, Tlv = new Pkt().Tlv(0xCA, new byte[] { 1 }).Tlv32(0xCB, 0xFFFFFFFF).Bytes() });
		}

		/// <summary>Writes lists, offline messages and privacy (all in the items) to the state file.</summary>
		internal void Save()
		{
			var o = new List<string> { "# ICQ stand-in state: item;owner;type;gid;iid;tlvhex;name and msg;to;from;unixtime;type;texthex" };
			foreach (Account a in Accounts.Values)
				foreach (Item i in a.Items) o.Add(string.Join(";", "item", a.Uin, i.Type, i.Gid, i.Iid, Flap.Hex(i.Tlv), i.Name));
			foreach (OfflineMsg m in Offline)
				o.Add(string.Join(";", "msg", m.To, m.From, (long)(m.Time - new DateTime(1970, 1, 1)).TotalSeconds, m.Type, Flap.Hex(m.Text)));
			File.WriteAllLines(stateFile, o, new UTF8Encoding(false));
		}

		internal void SetPassword(Account a, string pw)
		{
			a.Password = pw;
			if (a.Line >= 0) lines[a.Line] = a.Format();
			File.WriteAllLines(accountsFile, lines, new UTF8Encoding(false));
			Say(a.Uin + " changed the password");
		}
	}
}
