using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Core;
using mChat.Interface;
using mChat.Plugins.Jabber;
using Xunit;

namespace mChat.Tests
{
	/// <summary>
	/// Debian's prosody with the configuration of stubs/prosody, started by stubs/prosody/start.sh
	/// on a free port of 127.0.0.1 with a data folder of its own, and stopped after the tests.
	/// </summary>
	public class Prosody : IDisposable
	{
		public readonly string Data = Path.Combine(Path.GetTempPath(), "mchat-prosody-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		static readonly string Stub = Path.GetFullPath(Path.Combine(TestApp.Out, "../stubs/prosody")) + "/";
		int accounts;

		public Prosody()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			Port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			Run("bash", Stub + "start.sh");
		}

		void Run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args);
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MCHAT_PROSODY_DATA"] = Data;
			psi.EnvironmentVariables["MCHAT_PROSODY_PORT"] = Port.ToString();
			using (Process p = Process.Start(psi))
			{
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		/// <summary>A new account on localhost (password "secret"); returns its JID.</summary>
		public string Account(string name)
		{
			name += ++accounts;
			Run("prosodyctl", "--config " + Stub + "prosody.cfg.lua register " + name + " localhost secret");
			return name + "@localhost";
		}

		string RosterFile(string jid)
		{
			return Path.Combine(Data, "localhost", "roster", jid.Split('@')[0] + ".dat");
		}

		/// <summary>Puts contacts on the server list of jid: (jid, name, subscription) each.</summary>
		public void Roster(string jid, params string[] items)
		{
			string s = "return {\n\t[false] = { [\"version\"] = 1; [\"pending\"] = {}; };\n";
			for (int i = 0; i < items.Length; i += 3)
				s += "\t[\"" + items[i] + "\"] = { [\"name\"] = \"" + items[i + 1] + "\"; [\"subscription\"] = \"" + items[i + 2] + "\"; [\"groups\"] = { [\"Friends\"] = true; }; };\n";
			Directory.CreateDirectory(Path.GetDirectoryName(RosterFile(jid)));
			File.WriteAllText(RosterFile(jid), s + "};\n");
		}

		/// <summary>The server list of jid as prosody keeps it.</summary>
		public string RosterOf(string jid)
		{
			try { return File.ReadAllText(RosterFile(jid)); }
			catch (IOException) { return ""; }
		}

		public void Dispose()
		{
			try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Data, "prosody.pid")).Trim())).Kill(); }
			catch { }
			try { Directory.Delete(Data, true); } catch { }
		}
	}

	/// <summary>
	/// The Jabber plugin, loaded into the window, against prosody. The window logs in as the first
	/// account; the second account is a ServerConnector of the test's own (protocol "PEER").
	/// </summary>
	public class JabberTests : IClassFixture<Prosody>
	{
		readonly Prosody srv;

		public JabberTests(Prosody srv)
		{
			this.srv = srv;
		}

		/// <summary>The second account's client; its contacts and messages go under "PEER".</summary>
		class Peer : mChatProtocolPlugin
		{
			public ServerConnector jc = new ServerConnector();
			public Peer() { jc.owner = this; jc.LoadRoster = true; }
			public string GetProtocolID() { return "PEER"; }
			public ContactItem Contact(string jid) { return Global.Contacts.Find(jid, "PEER"); }
			public void Start() { }
			public void Stop() { }
			public string Name() { return "peer"; }
			public bool Connected() { return jc.Online; }
			public void Connect() { }
			public void SrvDisconnect(bool normal) { }
			public void SaveContact(ContactItem ci) { }
			public void RemoveContact(ContactItem ci) { }
			public void RequestInfo(ContactItem ci) { }
			public void RequestAuth(ContactItem ci, string reason) { }
			public void SendAuthReply(ContactItem ci, string reason, bool grant) { }
		}

		class Rig : IDisposable
		{
			public readonly TestApp App = new TestApp("Jabber");
			public readonly gsForm Form;
			public readonly JabberPlugin Jabber;
			public Peer P;
			readonly List<mChatMessage> got = new List<mChatMessage>();

			public Rig(Prosody srv, string jid, bool login = true)
			{
				ConfigParser cfg = ConfigParser.Instance;
				cfg["settings_disabledplugins"] = "";
				cfg["jabber_username"] = jid;
				cfg["jabber_userpass"] = "secret";
				cfg["jabber_connectservername"] = "127.0.0.1:" + srv.Port;
				// The second account's messages are kept here and refused by the window (a filter
				// of OnIncomingMessage); the window's own are kept as the window gets them.
				Global.NotifyQueue.OnIncomingMessage += m =>
				{
					mChatMessage msg = (mChatMessage)m;
					if (msg.frommsg != null && msg.frommsg.options["Proto"] == "PEER")
					{
						lock (got) got.Add(msg);
						msg.ShowStatus = true;
					}
				};
				Global.NotifyQueue.OnReceiveMessage += m => { lock (got) got.Add((mChatMessage)m); };
				Form = App.Start();
				Jabber = (JabberPlugin)Global.InstalledProtocols["JABBER"];
				if (login)
				{
					Status("Online");
					Until(() => Jabber.Connected() && Menu() == "[JABBER]");
				}
			}

			/// <summary>Menu > JABBER (or [JABBER] while connected) > item.</summary>
			public void Status(string item)
			{
				Ui.Click(Form, "Menu", Menu(), item);
			}

			/// <summary>The protocol menu's caption: "[JABBER]" marks it connected.</summary>
			public string Menu()
			{
				return Ui.Item(Form.Menu.MenuItems[1], "[JABBER]") != null ? "[JABBER]" : "JABBER";
			}

			public ContactItem Contact(string jid) { return Global.Contacts.Find(jid, "JABBER"); }

			public ContactIFace Face(ContactItem ci) { return (ContactIFace)ci["interface"]; }

			/// <summary>How many messages came from this contact with this text.</summary>
			public int Count(string fullId, string text)
			{
				lock (got)
					return got.Count(m => m.frommsg != null && m.frommsg.FullID == fullId && (m.msgtext == text || (m.info != null && m.info.other.Contains(text))));
			}

			public bool Got(string fullId, string text) { return Count(fullId, text) > 0; }

			/// <summary>Types text into the contact's chat tab and sends it with Message.</summary>
			public void Say(ContactItem ci, string text)
			{
				Form.OpenMsgTab(ci, true);
				Face(ci).stb.Text = text;
				Ui.Click(Form, "Message");
			}

			/// <summary>Logs the second account in (the window's account settings lent for it).</summary>
			public Peer Login(string jid)
			{
				ConfigParser cfg = ConfigParser.Instance;
				string mine = cfg["jabber_username"];
				cfg["jabber_username"] = jid;
				// The test's own client gets a second try when its login has not ended in 10 s.
				Peer peer = null;
				for (int attempt = 0; peer == null || !peer.jc.Online; attempt++)
				{
					Assert.True(attempt < 2, "the second account did not log in");
					if (peer != null)
						peer.jc.Interrupt();
					P = peer = new Peer();
					peer.jc.Connect(mChatProtocolStatus.Online);
					Stopwatch sw = Stopwatch.StartNew();
					while (!peer.jc.Online && sw.ElapsedMilliseconds < 10000)
						Ui.Wait(10);
				}
				cfg["jabber_username"] = mine;
				return P;
			}

			public void Dispose()
			{
				if (P != null)
					P.jc.Interrupt();
				Form.Close();
				DateTime end = DateTime.Now.AddMilliseconds(500);
				while (DateTime.Now < end)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				App.Dispose();
			}
		}

		static void Until(Func<bool> condition, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			Ui.Until(condition, 15000, line);
		}

		static string Lang(string key) { return ConfigParser.Instance.GetLangValue("[plug.jabber]" + key); }

		[Fact]
		public void LoginLoadsTheServerListAndSendsPresence()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(a, b, "Ben", "both");
			srv.Roster(b, a, "Ann", "both");
			using (Rig r = new Rig(srv, a))
			{
				ContactItem ben = r.Contact(b);
				Assert.Equal("Ben", ben.DisplayName);
				Assert.Equal("Friends", ben.options["GroupName"]);
				Assert.Equal("[JABBER]", r.Menu());
				// The server's items are discovered for the services tab.
				Until(() => r.Jabber.jc.DTL.Any(d => d.text1 == "conference.localhost"));
				Peer p = r.Login(b);
				Until(() => p.Contact(a) != null && p.Contact(a).status == mChatProtocolStatus.Online);
			}
		}

		[Fact]
		public void PresenceBothWays()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(a, b, "Ben", "both");
			srv.Roster(b, a, "Ann", "both");
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				Until(() => r.Contact(b).status == mChatProtocolStatus.Online);
				r.Status("Away");
				Until(() => p.Contact(a).status == mChatProtocolStatus.Away);
				p.jc.SendStatus(mChatProtocolStatus.DoNotDisturb);
				// The contact's row shows the status icon: the protocol's offset 32 plus the status.
				Until(() => r.Face(r.Contact(b)).node.ImageIndex == 32 + (int)mChatProtocolStatus.DoNotDisturb);
				r.Status("Offline");
				Until(() => p.Contact(a).status == mChatProtocolStatus.Offline);
				Assert.Equal("JABBER", r.Menu());
			}
		}

		[Fact]
		public void MessagesBothWays()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(a, b, "Ben", "both");
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				r.Say(r.Contact(b), "hello ben");
				Until(() => r.Got("PEER:" + a, "hello ben"));
				p.jc.SendMessage(p.Contact(a), "hi ann", false);
				Until(() => r.Got("JABBER:" + b, "hi ann"));
				// A long text of three-byte characters reaches the client in several reads.
				string euros = new string('\u20ac', 80000);
				r.Jabber.jc.SendMessage(r.Contact(b), euros, false);
				Until(() => r.Got("PEER:" + a, euros));
			}
		}

		[Fact]
		public void ServerListEdits()
		{
			string a = srv.Account("ann"), c = srv.Account("cid");
			using (Rig r = new Rig(srv, a))
			{
				Ui.Click(r.Form, "Menu", "Edit", "Add contact");
				r.Form.cPanel.Controls.OfType<TextBox>().First().Text = c;
				Ui.Click(r.Form, "Ok");
				ContactItem ci = r.Contact(c);
				r.Form.twContactList.SelectedNode = r.Face(ci).node;
				Ui.Click(r.Form, "Menu", "Contact", "Add to server list");
				Until(() => srv.RosterOf(a).Contains("[\"" + c + "\"]"));
				Ui.Click(r.Form, "Menu", "Contact", "Rename");
				r.Form.cPanel.Controls.OfType<TextBox>().First().Text = "Cid";
				Ui.Click(r.Form, "Ok");
				Ui.Click(r.Form, "Menu", "Contact", "Add to server list");
				Until(() => srv.RosterOf(a).Contains("[\"name\"] = \"Cid\""));
				Ui.Answer(DialogResult.Yes, () => Ui.Click(r.Form, "Menu", "Contact", "Remove from server"));
				Until(() => !srv.RosterOf(a).Contains(c));
			}
		}

		[Fact]
		public void SubscriptionGrantAndDenyBothWays()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(a, b, "Ben", "none");
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				ContactItem ben = r.Contact(b);
				int asked = 0;
				Action ask = () =>
				{
					r.Form.OpenMsgTab(ben, true);
					Ui.Click(r.Form, "Menu", "Contact", "Request authorization");
					Ui.Click(r.Form, "Ok");
					Until(() => r.Count("PEER:" + a, Lang("subscrreq")) == asked + 1);
					asked++;
				};
				// Ann asks, Ben denies, then grants.
				ask();
				p.jc.SubscribeAnswer(a, false);
				Until(() => r.Got("JABBER:" + b, Lang("subscrden")));
				ask();
				p.jc.SubscribeAnswer(a, true);
				Until(() => r.Got("JABBER:" + b, Lang("subscrgar")) && srv.RosterOf(a).Contains("\"to\""));
				// Ben asks, Ann denies: a denial grants nothing. Then Ann grants.
				int answered = 0;
				Action answer = () =>
				{
					p.jc.SubscribeRequest(a);
					Until(() => r.Count("JABBER:" + b, Lang("subscrreq")) == answered + 1);
					answered++;
				};
				answer();
				Ui.Click(r.Form, "Menu", "Contact", "Deny authorization");
				Ui.Click(r.Form, "Ok");
				Until(() => r.Got("PEER:" + a, Lang("subscrden")));
				Assert.DoesNotContain("\"both\"", srv.RosterOf(a));
				answer();
				Ui.Click(r.Form, "Menu", "Contact", "Grant authorization");
				Ui.Click(r.Form, "Ok");
				Until(() => r.Got("PEER:" + a, Lang("subscrgar")) && srv.RosterOf(a).Contains("\"both\""));
			}
		}

		[Fact]
		public void InfoShowsTheVCard()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(a, b, "", "both");
			srv.Roster(b, a, "Ann", "both");
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				// Ben stores his vCard through his client's XML console, the contact "sayd".
				ContactItem console = new ContactItem();
				console.ID = "sayd";
				console.options["Proto"] = "PEER";
				string svg = Convert.ToBase64String(Encoding.ASCII.GetBytes("<svg xmlns='http://www.w3.org/2000/svg'/>"));
				p.jc.SendMessage(console, "<iq type='set' id='v1'><vCard xmlns='vcard-temp'><FN>Ben Bell</FN><NICKNAME>benny</NICKNAME><PHOTO><TYPE>image/svg+xml</TYPE><BINVAL>" + svg + "</BINVAL></PHOTO></vCard></iq>", false);
				Until(() => File.Exists(Path.Combine(srv.Data, "localhost", "vcard", b.Split('@')[0] + ".dat")));
				ContactItem ben = r.Contact(b);
				r.Form.OpenMsgTab(ben, true);
				Assert.Equal(Lang("iqview"), Ui.Answer(DialogResult.No, () => Ui.Click(r.Form, "Menu", "Contact", "Info"), 15000));
				Until(() => r.Got("JABBER:" + b, "Full name: Ben Bell\r\nNickname: benny"));
				Assert.Equal("benny", ben.DisplayName);
				// A photo whose type names no image extension the client knows is saved without one.
				Assert.Equal(new[] { b }, Directory.GetFiles(r.App.Dir, b + "*", SearchOption.AllDirectories).Select(Path.GetFileName));
				// Ann's client answers a version request whose id holds a quote.
				p.jc.SendMessage(console, "<iq type='get' to='" + a + "/mChat' id='v\"1'><query xmlns='jabber:iq:version'/></iq>", false);
				Until(() => r.Got("PEER:" + a, "Name: mChat"));
			}
		}

		[Fact]
		public void GroupChatJoinAndMessages()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			string room = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@conference.localhost";
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				r.Jabber.jc.LetsJoinRoom("conference.localhost", room.Split('@')[0], "ann", "", false);
				fenlerenGroupChatDialog gc = null;
				Until(() => r.Contact(room) != null && (gc = r.Face(r.Contact(room))?.dialog?.messagelog as fenlerenGroupChatDialog) != null);
				Assert.Same(r.Contact(room), r.Form.tabControl.Selected.Tag);
				Until(() => gc.tree.Nodes[0].Nodes.Count == 1 && gc.tree.Nodes[0].Nodes[0].Text == "ann");
				p.jc.LetsJoinRoom("conference.localhost", room.Split('@')[0], "ben", "", false);
				Until(() => gc.tree.Nodes[1].Nodes.Count == 1 && gc.tree.Nodes[1].Nodes[0].Text == "ben");
				r.Say(r.Contact(room), "hi room");
				Until(() => r.Got("PEER:" + room, "From: ann\r\nhi room"));
				Until(() => p.Contact(room) != null);
				p.jc.SendMessage(p.Contact(room), "hi ann", false);
				Until(() => r.Got("JABBER:" + room, "From: ben\r\nhi ann"));
				p.jc.LetsLeaveRoom(room, "ben");
				Until(() => gc.tree.Nodes[1].Nodes.Count == 0);
				// The occupant tree filters the application's messages until its tab is closed.
				System.Collections.IDictionary filters = (System.Collections.IDictionary)gc.tree.GetType().GetInterface("IMessageFilter").Assembly
					.GetType("OpenNETCF.Windows.Forms.ApplicationEx").GetField("adapters", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Assert.True(filters.Contains(gc.tree));
				Ui.Click(r.Form, "Menu", "Close");
				Assert.False(filters.Contains(gc.tree));
			}
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			string a = srv.Account("ann");
			using (Rig r = new Rig(srv, a, false))
			{
				ConfigParser.Instance["jabber_userpass"] = "wrong";
				Assert.Equal(Lang("wrongcred"), Ui.Answer(DialogResult.OK, () => r.Status("Online"), 15000));
				Until(() => !r.Jabber.Connected());
				Assert.Equal("JABBER", r.Menu());
			}
		}

		[Fact]
		public void EveryLoginGoesThroughTheProxy()
		{
			string a = srv.Account("ann");
			// An HTTP proxy that refuses the tunnel each login asks for.
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
						using (Socket s = proxy.AcceptSocket())
						{
							s.Receive(new byte[1024]);
							s.Send(Encoding.ASCII.GetBytes("HTTP/1.0 403 Forbidden\r\n\r\n"));
						}
				}
				catch { }
			}) { IsBackground = true }.Start();
			using (Rig r = new Rig(srv, a, false))
			{
				r.Jabber.jc.UseProxy = true;
				r.Jabber.jc.settings_proxytype = "http";
				r.Jabber.jc.settings_proxyaddress = "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;
				for (int login = 0; login < 2; login++)
					Assert.Equal(Lang("proxyerror"), Ui.Answer(DialogResult.OK, () => r.Status("Online"), 15000));
			}
			proxy.Stop();
		}

		static IEnumerable<T> All<T>(Control c) where T : Control
		{
			foreach (Control child in c.Controls)
			{
				if (child is T)
					yield return (T)child;
				foreach (T t in All<T>(child))
					yield return t;
			}
		}

		[Fact]
		public void SettingsMakeTheAccountTheNextLoginUses()
		{
			string a = srv.Account("ann");
			string user = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (Rig r = new Rig(srv, a, false))
			{
				// The page shows jabber_username split in user and server, and writes it back joined.
				Ui.Click(r.Form, "Menu", "Fast options", "Options");
				TextBox[] boxes = All<TextBox>(r.Form).ToArray();
				boxes.Single(t => t.Text == a.Split('@')[0]).Text = user;
				Assert.Single(boxes, t => t.Text == "localhost");
				All<CheckBox>(r.Form).Single(c => c.Text == Lang("createaccount")).Checked = true;
				Ui.Click(r.Form, "Ok");
				Assert.Equal(user + "@localhost", ConfigParser.Instance["jabber_username"]);
				Assert.Null(ConfigParser.Instance["jabber_servername"]);
				r.Status("Online");
				Until(() => r.Jabber.Connected());
				Assert.True(File.Exists(Path.Combine(srv.Data, "localhost", "accounts", user + ".dat")));
				// The account is made once: the next login logs in.
				r.Status("Offline");
				Until(() => !r.Jabber.Connected());
				r.Status("Online");
				Until(() => r.Jabber.Connected());
			}
		}

		[Fact]
		public void ServiceRegistrationForm()
		{
			string a = srv.Account("ann"), b = srv.Account("ben");
			srv.Roster(b, a, "Ann", "both");
			using (Rig r = new Rig(srv, a))
			{
				Peer p = r.Login(b);
				Until(() => r.Jabber.jc.DTL.Count > 0);
				// Ben answers Ann's register request as a gateway does, through his XML console.
				ContactItem console = new ContactItem();
				console.ID = "sayd";
				console.options["Proto"] = "PEER";
				Action form = () => p.jc.SendMessage(console, "<iq type='result' to='" + a + "/mChat' id='g1'><query xmlns='jabber:iq:register'><instructions>Sign in</instructions><username/><password/></query></iq>", false);
				Ui.Click(r.Form, "Menu", "Fast options", "Options");
				All<ComboBox>(r.Form).Single(c => c.Items.Contains("conference.localhost")).Text = "conference.localhost";
				Button register = All<Button>(r.Form).Single(c => c.Text == Lang("regservice"));
				fenlerenTab tabs = (fenlerenTab)register.Parent.Parent.Parent;
				tabs.SelectedIndex = Enumerable.Range(0, tabs.Count).Single(i => tabs.GetItem(i) == register.Parent.Parent);
				// A second click builds the form again in place of the first: two boxes, one button.
				for (int click = 0; click < 2; click++)
				{
					Button apply = All<Button>(r.Form).SingleOrDefault(c => c.Text == Lang("srvapply"));
					register.PerformClick();
					form();
					Until(() => All<Button>(r.Form).Any(c => c.Text == Lang("srvapply") && c != apply));
				}
				Control rows = All<Button>(r.Form).Single(c => c.Text == Lang("srvapply")).Parent;
				Assert.Equal(3, rows.Controls.Count);
				// The form that comes after the settings are closed is dropped.
				register.PerformClick();
				Ui.Click(r.Form, "Ok");
				Assert.Null(Ui.Answer(DialogResult.OK, () =>
				{
					form();
					p.jc.SendMessage(p.Contact(a), "sent", false);
					Until(() => r.Got("JABBER:" + b, "sent"));
				}));
			}
		}
	}
}
