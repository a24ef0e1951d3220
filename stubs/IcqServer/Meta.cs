// Stand-in for the ICQ (OSCAR) server, used by the tests and for manual runs: ICQ meta requests (15/02 -> 15/03).
using System;
using System.Collections.Generic;
using System.Linq;

namespace mChat.Stubs
{
	partial class Session
	{
		/// <summary>15/02: TLV 1 { LE16 length, LE32 uin, LE16 type, 2 sequence bytes (echoed as they came), data }.</summary>
		void Meta(Rd r, uint id)
		{
			byte[] v;
			if (!r.Tlvs().TryGetValue(1, out v)) return;
			var m = new Rd(v);
			m.L16(); m.L32();
			int type = m.L16();
			byte[] seq = m.Get(2);
			if (type == 0x3C)
			{
				// offline messages: one 0x41 each, then 0x42; they stay stored until 0x3E
				var mine = srv.Offline.Where(o => o.To == Uin).ToList();
				foreach (OfflineMsg o in mine)
					MetaReply(id, 0x41, seq, new Pkt().L32(Num(o.From)).L16(o.Time.Year).W8(o.Time.Month).W8(o.Time.Day)
						.W8(o.Time.Hour).W8(o.Time.Minute).W8(o.Type).W8(0).Lnts(o.Text));
				MetaReply(id, 0x42, seq, new Pkt().W8(0));
				srv.Say(Uin + ": sent " + mine.Count + " offline messages");
			}
			else if (type == 0x3E)
			{
				int n = srv.Offline.RemoveAll(o => o.To == Uin);
				srv.Save();
				srv.Say(Uin + ": deleted " + n + " offline messages");
			}
			else if (type == 0x7D0)
			{
				int sub = m.L16();
				if (sub == 0x4B2 || sub == 0x4D0) Info(id, seq, m.L32());
				else if (sub == 0x42E) Password(id, seq, m);
				else if (sub == 0x55F) Search(id, seq, m);
				else srv.Say(Uin + ": meta 07D0/" + sub.ToString("X4") + " not handled");
			}
			else srv.Say(Uin + ": meta " + type.ToString("X4") + " not handled");
		}

		void MetaReply(uint id, int type, byte[] seq, Pkt data)
		{
			byte[] d = data.Bytes();
			var inner = new Pkt().L16(8 + d.Length).L32(Num(Uin)).L16(type).Raw(seq).Raw(d);
			Send(Pkt.Snac(0x15, 3, id).Tlv(1, inner.Bytes()));
		}

		/// <summary>0x04B2: main info reply 0x07DA/0x00C8, result 0x0A, then the LNTS fields icqClient reads.</summary>
		void Info(uint id, byte[] seq, uint uin)
		{
			Account a = srv.Find(uin.ToString());
			var p = new Pkt().L16(0xC8).W8(a == null ? 0x14 : 0x0A);
			if (a != null)
				foreach (string s in new[] { a.Nick, a.First, a.Last, a.Email, a.City, a.State, a.Phone, a.Fax, a.Street, a.Cellular, a.Zip })
					p.Lnts(Enc.GetBytes(s));
			MetaReply(id, 0x7DA, seq, p);
			srv.Say(Uin + ": info of " + uin + (a == null ? " (unknown)" : ""));
		}

		/// <summary>0x042E: LNTS new password; reply 0x00AA with 0x0A on success.</summary>
		void Password(uint id, byte[] seq, Rd m)
		{
			string pw = Enc.GetString(m.Get(m.L16() - 1));
			bool ok = pw.Length > 0 && pw.IndexOfAny(new[] { ';', '\r', '\n' }) < 0;
			if (ok) srv.SetPassword(Acc, pw);
			MetaReply(id, 0x7DA, seq, new Pkt().L16(0xAA).W8(ok ? 0x0A : 0x32));
		}

		static string Field(Account a, int type)
		{
			switch (type)
			{
				case 0x154: return a.Nick;
				case 0x140: return a.First;
				case 0x14A: return a.Last;
				case 0x15E: return a.Email;
				case 0x190: return a.City;
				case 0x19A: return a.State;
				default: return "";
			}
		}

		/// <summary>0x055F white pages: LE TLVs (strings as LNTS; 0x168 age min/max, 0x17C gender, 0x230 online only).
		/// Strings match case-insensitively from the start. One 0x01A4 per hit, 0x01AE for the last; 0x01AE with result 0x32 if none.</summary>
		void Search(uint id, byte[] seq, Rd m)
		{
			var want = new Dictionary<int, string>();
			int min = -1, max = 0, gender = 0;
			bool online = false;
			while (m.End - m.P >= 4)
			{
				int t = m.L16();
				var v = new Rd(m.Get(m.L16()));
				if (t == 0x168) { min = v.L16(); max = v.L16(); }
				else if (t == 0x17C) gender = v.U8();
				else if (t == 0x230) online = v.U8() != 0;
				else want[t] = Enc.GetString(v.Get(v.L16() - 1));
			}
			var hits = srv.Accounts.Values.OrderBy(a => a.Uin).Where(a =>
				want.All(w => Field(a, w.Key).StartsWith(w.Value, StringComparison.OrdinalIgnoreCase))
				&& (min < 0 || (a.Age > 0 && a.Age >= min && a.Age <= max))
				&& (gender == 0 || a.Gender == gender)
				&& (!online || IcqServer.CanSee(this, srv.SessionOf(a.Uin)))).ToList();
			srv.Say(Uin + ": search found " + hits.Count);
			if (hits.Count == 0) MetaReply(id, 0x7DA, seq, new Pkt().L16(0x1AE).W8(0x32));
			for (int i = 0; i < hits.Count; i++)
			{
				Account a = hits[i];
				bool last = i == hits.Count - 1;
				byte[] rec = new Pkt().L32(Num(a.Uin)).Lnts(Enc.GetBytes(a.Nick)).Lnts(Enc.GetBytes(a.First)).Lnts(Enc.GetBytes(a.Last))
					.Lnts(Enc.GetBytes(a.Email)).W8(a.Auth).L16(IcqServer.CanSee(this, srv.SessionOf(a.Uin)) ? 1 : 0).W8(a.Gender).L16(a.Age).Bytes();
				var p = new Pkt().L16(last ? 0x1AE : 0x1A4).W8(0x0A).L16(rec.Length).Raw(rec);
				if (last) p.L32(0);
				MetaReply(id, 0x7DA, seq, p);
			}
		}
	}
}
