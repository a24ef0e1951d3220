// Stand-in for the ICQ (OSCAR) server, used by the tests and for manual runs: one BOS connection (SNAC families 01-04, 09, 13).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace mChat.Stubs
{
	partial class Session
	{
		readonly IcqServer srv;
		readonly Socket sock;
		readonly object sendLock = new object();
		ushort seq = (ushort)new Random().Next(0x8000);
		Timer announce;
		bool statusSet;
		readonly uint signon = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

		public string Uin;
		public Account Acc;
		/// <summary>Client ready (01/02) seen; Announced: others may be told about this user.</summary>
		public bool Ready, Announced;
		/// <summary>TLV 6 of 01/1E: flags (high word) and status (low word).</summary>
		public uint Status;
		public byte[] Caps = new byte[0];
		/// <summary>Old-style buddy list (03/04), visible list (09/05), invisible list (09/07) of this connection.</summary>
		public HashSet<string> Buddies = new HashSet<string>(), Visible = new HashSet<string>(), Invisible = new HashSet<string>();
		/// <summary>What this user was last told: uin -> status shown online.</summary>
		public Dictionary<string, uint> Shown = new Dictionary<string, uint>();

		public Session(IcqServer srv, Socket s) { this.srv = srv; sock = s; }
		Encoding Enc { get { return srv.TextEncoding; } }

		public void Run()
		{
			var ns = new NetworkStream(sock);
			Thread.Sleep(srv.LoginDelay);
			Send(1, new byte[] { 0, 0, 0, 1 });
			byte ch;
			sock.ReceiveTimeout = 30000;
			byte[] b = Flap.Read(ns, out ch);
			if (b == null) return;
			sock.ReceiveTimeout = 0;
			byte[] cookie;
			new Rd(b, 4, b.Length).Tlvs().TryGetValue(6, out cookie);
			lock (srv.Sync)
			{
				Acc = cookie == null ? null : srv.TakeCookie(cookie);
				if (Acc != null) { Uin = Acc.Uin; srv.Attach(this); }
			}
			if (Acc == null) { srv.Say("BOS: bad cookie"); Send(4, new Pkt().Tlv(1, new byte[0]).Tlv16(8, 0x18).Bytes()); return; }
			srv.Say(Uin + " on BOS");
			try
			{
				// server ready: the families served
				Send(Pkt.Snac(1, 3, 0).W16(1).W16(2).W16(3).W16(4).W16(9).W16(0x13).W16(0x15));
				while ((b = Flap.Read(ns, out ch)) != null && ch != 4)
					if (ch == 2 && b.Length >= 10) lock (srv.Sync) Snac(b);
			}
			finally
			{
				lock (srv.Sync) { srv.Detach(this); if (announce != null) announce.Dispose(); }
			}
		}

		public void Send(int ch, byte[] body)
		{
			lock (sendLock)
				try { sock.Send(Flap.Make((byte)ch, seq++, body)); } catch { }
		}
		public void Send(Pkt snac) { Send(2, snac.Bytes()); }

		/// <summary>"Signed on elsewhere": FLAP channel 4 with TLV 9, then the socket is shut.</summary>
		public void Kick()
		{
			Send(4, new Pkt().Tlv16(9, 1).Bytes());
			try { sock.Shutdown(SocketShutdown.Both); } catch { }
		}

		/// <summary>User info block: bstr uin, warning, TLV count, TLVs (class, status, signon[, caps]).</summary>
		public Pkt UserInfo(Pkt p)
		{
			p.Bstr(Uin).W16(0).W16(Caps.Length > 0 ? 4 : 3).Tlv16(1, 0x0050).Tlv32(6, Status).Tlv32(3, signon);
			if (Caps.Length > 0) p.Tlv(0x0D, Caps);
			return p;
		}

		void Snac(byte[] b)
		{
			var r = new Rd(b);
			int fam = r.U16(), sub = r.U16(), flags = r.U16();
			uint id = r.U32();
			if ((flags & 0x8000) != 0) r.Get(r.U16());
			switch (fam << 16 | sub)
			{
				case 0x10002: ClientReady(); break;
				case 0x10006: // rate classes: one class, no pairs
					Send(Pkt.Snac(1, 7, id).W16(1).W16(1).W32(80).W32(2500).W32(2000).W32(1500).W32(800).W32(5000).W32(6000).W32(0).W8(0).W16(1).W16(0));
					break;
				case 0x10008: case 0x10011: case 0x20005: case 0x40002: case 0x90004: case 0x130007: case 0x130011: case 0x130012: case 0x130014: break;
				case 0x1000E: Send(UserInfo(Pkt.Snac(1, 0x0F, id))); break;
				case 0x10017: Send(Pkt.Snac(1, 0x18, id).Raw(r.Get(r.End - r.P))); break;
				case 0x1001E: SetStatus(r.Tlvs()); break;
				case 0x20002: Send(Pkt.Snac(2, 3, id).Tlv16(1, 0x400).Tlv16(2, 0x10).Tlv16(5, 0x80)); break;
				case 0x20004: { byte[] caps; if (r.Tlvs().TryGetValue(5, out caps)) Caps = caps; break; }
				case 0x30002: Send(Pkt.Snac(3, 3, id).Tlv16(1, 600).Tlv16(2, 750).Tlv16(3, 512)); break;
				case 0x30004: case 0x30005:
					while (r.More)
					{
						string u = r.Bstr();
						if (sub == 4) { Buddies.Add(u); Shown.Remove(u); } else Buddies.Remove(u);
						srv.Update(this, u);
					}
					break;
				case 0x40004: Send(Pkt.Snac(4, 5, id).W16(2).W32(3).W16(512).W16(999).W16(999).W32(0)); break;
				case 0x40006: Icbm(r, id); break;
				case 0x90002: Send(Pkt.Snac(9, 3, id).Tlv16(1, 220).Tlv16(2, 220)); break;
				case 0x90005: case 0x90006: case 0x90007: case 0x90008:
					while (r.More)
					{
						string u = r.Bstr();
						HashSet<string> set = sub < 7 ? Visible : Invisible;
						if ((sub & 1) == 1) set.Add(u); else set.Remove(u);
					}
					srv.Refresh(Uin);
					break;
				case 0x130002: Send(Pkt.Snac(0x13, 3, id).Tlv(4, new Pkt().W16(1000).W16(100).W16(1000).W16(1000).W16(1).Bytes())); break;
				case 0x130004: case 0x130005: SendList(id); break;
				case 0x130008: case 0x130009: case 0x13000A: Edit(r, sub, id); break;
				case 0x130018: AuthRequest(r); break;
				case 0x13001A: case 0x13001B: AuthReply(r); break;
				case 0x150002: Meta(r, id); break;
				default: srv.Say(Uin + ": SNAC " + fam.ToString("X2") + "/" + sub.ToString("X2") + " not handled"); break;
			}
		}

		void ClientReady()
		{
			Ready = true;
			srv.Say(Uin + " ready");
			// icqClient sends its status just after client ready: wait for it a moment, so an
			// invisible user is never shown online
			if (statusSet) Announce();
			else announce = new Timer(_ => { lock (srv.Sync) if (Ready && !Announced) Announce(); }, null, 500, Timeout.Infinite);
			srv.RefreshWatcher(this);
		}

		void Announce() { Announced = true; srv.Refresh(Uin); }

		void SetStatus(Dictionary<int, byte[]> t)
		{
			byte[] v;
			if (!t.TryGetValue(6, out v) || v.Length < 4) return;
			Status = new Rd(v).U32();
			statusSet = true;
			srv.Say(Uin + " status " + Status.ToString("X8"));
			if (Ready) Announce();
		}

		// ---- messages ----

		void Icbm(Rd r, uint id)
		{
			byte[] cookie = r.Get(8);
			int ch = r.U16();
			string to = r.Bstr();
			byte[] rest = r.Get(r.End - r.P);
			var t = new Rd(rest).Tlvs();
			Account ta = srv.Find(to);
			if (ta == null || !IcqServer.Allowed(ta, Uin)) { srv.Say(Uin + " -> " + to + ": message dropped"); return; }
			if (t.ContainsKey(3)) Send(Pkt.Snac(4, 0x0C, id).Raw(cookie).W16(ch).Bstr(to));
			Session ts = srv.SessionOf(to);
			if (ts != null)
			{
				Pkt p = UserInfo(Pkt.Snac(4, 7, 0).Raw(cookie).W16(ch));
				if (ch == 1) { if (!t.ContainsKey(2)) return; p.Tlv(2, t[2]); }
				else p.Raw(Flap.Strip(Flap.Strip(rest, 3), 6));
				ts.Send(p);
				srv.Say(Uin + " -> " + to + ": message, channel " + ch);
			}
			else if (ch == 1 && t.ContainsKey(2)) srv.Store(to, Uin, 1, PlainText(t[2]));
			else if (ch == 4 && t.ContainsKey(5))
			{
				var m = new Rd(t[5]);
				m.L32();
				int type = m.U8(); m.U8();
				byte[] text = m.Get(m.L16() - 1);
				if (type == 6) text = text.Skip(Array.LastIndexOf(text, (byte)0xFE) + 1).ToArray();
				if (type == 1 || type == 6) srv.Store(to, Uin, type, text);
			}
		}

		/// <summary>Text of a channel-1 message block (TLV 2 fragments), in the server's code page.</summary>
		byte[] PlainText(byte[] tlv2)
		{
			var r = new Rd(tlv2);
			while (r.End - r.P >= 4)
			{
				int fid = r.U8(); r.U8();
				var f = new Rd(r.Get(r.U16()));
				if (fid != 1) continue;
				int charset = f.U16(); f.U16();
				byte[] text = f.Get(f.End - f.P);
				return charset == 2 ? Enc.GetBytes(Encoding.BigEndianUnicode.GetString(text)) : text;
			}
			return new byte[0];
		}

		/// <summary>04/07 on channel 4 (TLV 5: sender uin LE, type, flags, LE-length text), from this user to ts.</summary>
		void SendChannel4(Session ts, int type, byte[] text)
		{
			byte[] cookie = new byte[8];
			new Random().NextBytes(cookie);
			var v = new Pkt().L32(Num(Uin)).W8(type).W8(0).Lnts(text);
			ts.Send(UserInfo(Pkt.Snac(4, 7, 0).Raw(cookie).W16(4)).Tlv(5, v.Bytes()));
		}

		static uint Num(string uin) { uint u; uint.TryParse(uin, out u); return u; }

		// ---- server-stored list (SSI) ----

		void SendList(uint id)
		{
			var items = Acc.Items;
			Pkt p = Pkt.Snac(0x13, 6, id).W8(0).W16(items.Count + 1);
			// root group: the group ids; each group: its member ids (TLV 0xC8)
			var gids = new Pkt();
			foreach (Item g in items.Where(i => i.Type == 1 && i.Gid != 0)) gids.W16(g.Gid);
			WriteItem(p, new Item { Type = 1, Tlv = new Pkt().Tlv(0xC8, gids.Bytes()).Bytes() });
			foreach (Item i in items)
			{
				if (i.Type != 1) { WriteItem(p, i); continue; }
				var ids = new Pkt();
				foreach (Item m in items.Where(m => m.Type == 0 && m.Gid == i.Gid)) ids.W16(m.Iid);
				WriteItem(p, new Item { Name = i.Name, Gid = i.Gid, Iid = i.Iid, Type = 1, Tlv = new Pkt().Raw(i.Tlv).Tlv(0xC8, ids.Bytes()).Bytes() });
			}
			p.W32((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
			Send(p);
			srv.Say(Uin + ": sent list of " + items.Count + " items");
		}

		void WriteItem(Pkt p, Item i)
		{
			byte[] n = Enc.GetBytes(i.Name);
			p.W16(n.Length).Raw(n).W16(i.Gid).W16(i.Iid).W16(i.Type).W16(i.Tlv.Length).Raw(i.Tlv);
		}

		/// <summary>13/08 add, 13/09 update, 13/0A delete; one 13/0E result word per item (0 ok, 2 not found).</summary>
		void Edit(Rd r, int sub, uint id)
		{
			Pkt ack = Pkt.Snac(0x13, 0x0E, id);
			while (r.End - r.P >= 10)
			{
				var it = new Item { Name = Enc.GetString(r.Get(r.U16())), Gid = r.U16(), Iid = r.U16(), Type = r.U16() };
				it.Tlv = r.Get(r.U16());
				if (it.Type == 1) it.Tlv = Flap.Strip(it.Tlv, 0xC8);
				// The same item: a buddy, permit or deny entry by its name (so a move to another group
				// is an update), a group by its id, the settings item by its type, others by their ids.
				// icqClient numbers new buddies from a counter of its own, which may repeat an id of
				// the stored list: such an add gets a free id instead of replacing the other item.
				bool named = (it.Type == 0 || it.Type == 2 || it.Type == 3) && it.Name != "";
				Item old = Acc.Items.Find(i => i.Type == it.Type && (named ? i.Name == it.Name
					: it.Type == 1 ? i.Gid == it.Gid : it.Type == 4 || (i.Gid == it.Gid && i.Iid == it.Iid)));
				int code = 0;
				if (sub == 0x0A) { if (old == null) code = 2; else Acc.Items.Remove(old); }
				else
				{
					if (it.Type != 1 && Acc.Items.Exists(i => i != old && i.Type != 1 && i.Gid == it.Gid && i.Iid == it.Iid))
						for (it.Iid = 1; Acc.Items.Exists(i => i.Type != 1 && i.Gid == it.Gid && i.Iid == it.Iid); it.Iid++) { }
					if (old != null) Acc.Items[Acc.Items.IndexOf(old)] = it; else Acc.Items.Add(it);
					if (sub == 8 && old == null && it.Type == 0) YouWereAdded(it.Name);
				}
				srv.Say(Uin + ": list " + (sub == 8 ? "add" : sub == 9 ? "update" : "delete") + " type " + it.Type + " '" + it.Name + "' " + it.Gid + "/" + it.Iid + " -> " + code);
				ack.W16(code);
			}
			srv.Save();
			Send(ack);
			srv.Refresh(Uin);
			srv.RefreshWatcher(this);
		}

		void YouWereAdded(string uin)
		{
			Session ts = srv.SessionOf(uin);
			if (ts == null || uin == Uin) return;
			if (srv.AuthViaSsi) ts.Send(Pkt.Snac(0x13, 0x1C, 0).Bstr(Uin));
			else SendChannel4(ts, 0x0C, new byte[0]);
		}

		/// <summary>13/18: bstr uin, BE16 length, reason. Delivered as 13/19 or as a channel-4 auth request; kept offline if the user is away.</summary>
		void AuthRequest(Rd r)
		{
			string to = r.Bstr();
			byte[] reason = r.Get(r.U16());
			Account ta = srv.Find(to);
			if (ta == null || !IcqServer.Allowed(ta, Uin)) return;
			Session ts = srv.SessionOf(to);
			srv.Say(Uin + " asks " + to + " for authorization");
			if (ts == null) srv.Store(to, Uin, 6, reason);
			else if (srv.AuthViaSsi) ts.Send(Pkt.Snac(0x13, 0x19, 0).Bstr(Uin).W16(reason.Length).Raw(reason).W16(0));
			// icqClient skips 6 bytes before the reason: the empty nick, first, last, e-mail fields and "1"
			else SendChannel4(ts, 6, new byte[] { 0xFE, 0xFE, 0xFE, 0xFE, 0x31, 0xFE }.Concat(reason).ToArray());
		}

		/// <summary>13/1A (icqClient sends 13/1B): bstr uin, flag, BE16 length, reason. Delivered with the reason as an
		/// LE16 NUL-terminated string, as icqClient reads it, in 13/1B, or in 13/0B, the subtype icqClient dispatches on.</summary>
		void AuthReply(Rd r)
		{
			string to = r.Bstr();
			int flag = r.U8();
			byte[] reason = r.Get(r.U16());
			Session ts = srv.SessionOf(to);
			srv.Say(Uin + (flag == 1 ? " grants " : " denies ") + to + " authorization");
			if (ts != null) ts.Send(Pkt.Snac(0x13, srv.AuthViaSsi ? 0x1B : 0x0B, 0).Bstr(Uin).W8(flag).Lnts(reason));
		}
	}
}
