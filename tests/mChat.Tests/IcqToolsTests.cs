using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using mChat.Core;
using mChat.Interface;
using mChat.Plugins.icq;
using mChat.Stubs;
using Xunit;
using static mChat.Tests.Ui;

namespace mChat.Tests
{
	/// <summary>
	/// The ICQ tool plugins (OffMes, PassChng, SearchEm, AlwaysOnline), each loaded with the ICQ
	/// plugin into the window, against the stand-in server (stubs/IcqServer) with its shipped
	/// accounts: the window is Alice 100001; Bob 200002 and Carol 300003 are the others.
	/// </summary>
	public class IcqToolsTests
	{
		/// <summary>
		/// Owns every server and temporary folder it makes. Dispose stops the servers and then
		/// deletes the folders.
		/// </summary>
		class Rig : IDisposable
		{
			public readonly TestApp App;
			public readonly IcqServer Srv;
			public gsForm Form;
			public IcqPlugin Icq;
			/// <summary>Every message the window was given to show.</summary>
			public readonly List<mChatMessage> Got = new List<mChatMessage>();
			readonly List<IcqServer> servers = new List<IcqServer>();
			readonly List<string> dirs = new List<string>();
			icqClient bob;

			public Rig(string plugin, params string[] config)
			{
				Srv = Server();
				App = new TestApp("Icq", plugin);
				ConfigParser cfg = ConfigParser.Instance;
				cfg["icq_uin"] = "100001";
				cfg["icq_password"] = "secret1";
				cfg["icq_server"] = "127.0.0.1";
				cfg["icq_serverport"] = Srv.LoginPort.ToString();
				// Extra settings come as key and value pairs after the shipped login. An odd count
				// throws on config[i + 1].
				for (int i = 0; i < config.Length; i += 2)
					cfg[config[i]] = config[i + 1];
			}

			/// <summary>Another stand-in server with the shipped accounts, in a folder of its own.</summary>
			public IcqServer Server()
			{
				// Each server gets a folder of its own, so two servers in one test never share
				// account files. The separator is appended so that dir + f forms a path.
				string dir = Path.Combine(Path.GetTempPath(), "icq-srv-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(dir);
				dirs.Add(dir);
				// The server works on these copies, so changes it makes to the accounts stay out
				// of the shipped files.
				foreach (string f in new[] { "accounts.txt", "accounts.state" })
					File.Copy(Path.Combine(TestApp.Out, "../stubs/IcqServer", f), dir + f);
				IcqServer srv = new IcqServer(dir + "accounts.txt");
				srv.Start();
				servers.Add(srv);
				return srv;
			}

			public void Start()
			{
				// Subscribed before App.Start so that messages shown while the window starts are
				// caught too.
				Global.NotifyQueue.OnReceiveMessage += m => Got.Add((mChatMessage)m);
				Form = App.Start();
				Icq = (IcqPlugin)Global.InstalledProtocols["ICQ"];
			}

			/// <summary>Menu > ICQ (or [ICQ] while connected) > item.</summary>
			public void Click(params string[] item)
			{
				// The protocol menu's caption becomes "[ICQ]" while connected, so the caption is
				// looked up before each click.
				Ui.Click(Form, new[] { "Menu", Ui.Item(Form.Menu.MenuItems[1], "[ICQ]") != null ? "[ICQ]" : "ICQ" }.Concat(item).ToArray());
			}

			public void Online()
			{
				Click("Online");
				// Waits for both sides, the plugin and the server, before a test relies on being
				// online.
				Until(() => Icq.Connected() && Srv.IsOnline("100001"));
			}

			public void Offline()
			{
				Click("Offline");
				Until(() => !Srv.IsOnline("100001"));
			}

			/// <summary>Bob, logged in as a second client of the server.</summary>
			public icqClient Bob()
			{
				bob = new icqClient();
				bob.loginUIN = "200002";
				bob.loginPass = "secret2";
				bob.loginServer = "127.0.0.1";
				bob.loginPort = Srv.LoginPort.ToString();
				bob.settings_autoReconnect = false;
				bob.Connect();
				// Bob never reconnects by himself, so a drop of his session stays visible.
				Until(() => bob.isOnline && Srv.IsOnline("200002"));
				return bob;
			}

			/// <summary>The texts the window was given from this contact ID, joined by "|".</summary>
			public string From(string id)
			{
				return string.Join("|", Got.Where(m => m.frommsg != null && m.frommsg.ID == id).Select(m => m.msgtext));
			}

			/// <summary>The sheet of the plugin tab with this tag.</summary>
			public Control Sheet(string tag)
			{
				for (int i = 0; i < Form.tabControl.Count; i++)
					if ((Form.tabControl.GetItem(i).Tag as string) == tag)
						return Form.tabControl.GetItem(i).tabsheet;
				return null;
			}

			public void Dispose()
			{
				// Order matters: clients first, then the plugin and window, then the servers, and
				// only then the folders the servers read from.
				if (bob != null)
					bob.SrvDisconnect(true);
				if (Form != null)
				{
					Icq.Stop();
					Form.Close();
				}
				foreach (IcqServer s in servers)
					s.Stop();
				App.Dispose();
				foreach (string d in dirs)
					try { Directory.Delete(d, true); } catch { }
			}
		}

		/// <summary>
		/// Clicks the button and answers OK to the message box it leads to, at once or when the
		/// server's reply comes within ms; returns the box's text, or null when none came.
		/// </summary>
		static string Press(Control button, int ms = 0)
		{
			return Answer(DialogResult.OK, () => ((Button)button).PerformClick(), ms);
		}

		/// <summary>Opens the box's context menu and clicks the item.</summary>
		static void Menu(TextBox box, string item)
		{
			// OnPopup is raised by reflection, as a real popup would raise it, before the item's
			// Enabled is read.
			typeof(ContextMenu).GetMethod("OnPopup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(box.ContextMenu, new object[] { EventArgs.Empty });
			MenuItem mi = Ui.Item(box.ContextMenu, item);
			Assert.True(mi.Enabled, item + " is disabled");
			mi.PerformClick();
		}

		[Fact]
		public void OfflineMessagesStayOnTheServerUntilDeletedInManualAndInAutomaticMode()
		{
			using (Rig rig = new Rig("OffMes", "offmess_autorequest", "False"))
			{
				rig.Start();
				icqClient bob = rig.Bob();
				bob.SendMessage("100001", "first");
				Until(() => rig.Srv.OfflineCount("100001") == 1);
				rig.Online();
				// With offmess_autorequest False, logging in must fetch nothing by itself.
				Wait(1000);
				Assert.Equal("", rig.From("200002"));
				rig.Click("Offline messages", "Get");
				Until(() => rig.From("200002") == "first");
				// Get shows the message but leaves it on the server.
				Wait(500);
				Assert.Equal(1, rig.Srv.OfflineCount("100001"));
				rig.Click("Offline messages", "Delete");
				Until(() => rig.Srv.OfflineCount("100001") == 0);

				rig.Click("Offline messages", "Get automatically");
				Assert.Equal("True", ConfigParser.Instance["offmess_autorequest"]);
				// In automatic mode the manual Get item is disabled.
				Assert.False(Ui.Item(Ui.Item(Ui.Item(rig.Form.Menu.MenuItems[1], "[ICQ]"), "Offline messages"), "Get").Enabled);
				rig.Offline();
				bob.SendMessage("100001", "second");
				Until(() => rig.Srv.OfflineCount("100001") == 1);
				rig.Online();
				Until(() => rig.From("200002") == "first|second");
				Wait(500);
				Assert.Equal(1, rig.Srv.OfflineCount("100001"));
				rig.Click("Offline messages", "Delete");
				Until(() => rig.Srv.OfflineCount("100001") == 0);
			}
		}

		[Fact]
		public void ThePasswordIsChangedAfterTheChecksAndTheNextLoginUsesIt()
		{
			using (Rig rig = new Rig("PassChng"))
			{
				rig.Start();
				rig.Online();
				rig.Click("Password", "Change password");
				Control sheet = rig.Sheet("Password-change tab");
				// The indexes follow the order the sheet adds its controls, so a change of layout
				// moves them.
				TextBox old = (TextBox)sheet.Controls[1], pass = (TextBox)sheet.Controls[3], again = (TextBox)sheet.Controls[5];
				Control change = sheet.Controls[6];
				Assert.Equal("secret1", old.Text);
				Func<string, string, string, string> attempt = (o, p, a) =>
				{
					old.Text = o;
					pass.Text = p;
					again.Text = a;
					return Press(change);
				};
				// Each check gives its own box. The lengths on either side of the 4 to 8 range are
				// tried: 3 ("abc") and 9 ("abcdefghi").
				Assert.Equal("The old password is wrong.", attempt("secret", "n3wpass", "n3wpass"));
				Assert.Equal("The password must have 4 to 8 characters.", attempt("secret1", "abc", "abc"));
				Assert.Equal("The password must have 4 to 8 characters.", attempt("secret1", "abcdefghi", "abcdefghi"));
				Assert.Equal("The new passwords differ.", attempt("secret1", "n3wpass", "n3wpasz"));
				// None of the refused attempts reached the server.
				Assert.Equal("secret1", rig.Srv.GetAccount("100001").Password);

				// the new password typed once, then Ctrl+A, Ctrl+C and Ctrl+V into the repeat box (the device clipboard)
				Action<TextBox, Keys> key = (box, k) =>
					typeof(Control).GetMethod("OnKeyUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Control | k) });
				old.Text = "secret1";
				pass.Text = "n3wpass";
				key(pass, Keys.A);
				key(pass, Keys.C);
				key(again, Keys.V);
				// Pasting into the old-password box leaves it as typed.
				key(old, Keys.V);
				Assert.Equal("secret1", old.Text);
				Assert.Equal("n3wpass", again.Text);
				Assert.Equal("The password is changed.", Press(change, 5000));
				// The new password must land in the settings, on the server and in the client's
				// login, or the next login fails.
				Until(() => ConfigParser.Instance["icq_password"] == "n3wpass");
				Assert.Equal("n3wpass", rig.Srv.GetAccount("100001").Password);
				Assert.Equal("n3wpass", rig.Icq.ic.loginPass);

				// the same through the boxes' menu: Select All, Copy, then Paste in the repeat box
				old.Text = "n3wpass";
				// The server refuses this password, so the stored one stays.
				pass.Text = "bad;pw";
				pass.Focus();
				Application.DoEvents();
				// The context menu belongs to the focused box and moves with the focus.
				Assert.NotNull(pass.ContextMenu);
				Menu(pass, "Select All");
				Menu(pass, "Copy");
				again.Focus();
				Application.DoEvents();
				Assert.Null(pass.ContextMenu);
				Menu(again, "Paste");
				Assert.Equal("bad;pw", again.Text);
				Assert.Equal("The server did not change the password.", Press(change, 5000));
				Assert.Equal("n3wpass", rig.Srv.GetAccount("100001").Password);

				// Logging in again proves the changed password is the one used.
				rig.Offline();
				rig.Online();
			}
		}

		[Fact]
		public void TheSearchShowsEachHitInTheResultsChatAndSaysWhenNobodyIsFound()
		{
			using (Rig rig = new Rig("SearchEm"))
			{
				rig.Start();
				rig.Online();
				rig.Click("Search", "Find people");
				Control sheet = rig.Sheet("Search tab");
				// The indexes follow the order the search sheet adds its controls.
				Control nick = sheet.Controls[1], city = sheet.Controls[9], search = sheet.Controls[15], cancel = sheet.Controls[16];
				ComboBox age = (ComboBox)sheet.Controls[12], gender = (ComboBox)sheet.Controls[13];
				// An empty form is refused before any request is sent.
				Assert.Equal("Enter something to search for.", Press(search));

				city.Text = "springfield";
				Assert.Equal("The search is complete.", Press(search, 5000));
				// The first hit is Alice herself, with every field of the card in this order.
				Assert.Equal("<b>UIN:</b> 100001\r\n<b>Nickname:</b> Alice\r\n<b>First:</b> Alice\r\n<b>Last:</b> Adams\r\n<b>E-mail:</b> alice@example.com\r\n"
					+ "<b>Auth:</b> not required\r\n<b>Status:</b> Online\r\n<b>Gender:</b> Female\r\n<b>Age:</b> 25\r\n", rig.Got[0].msgtext);
				Assert.Equal("Search results", rig.Got[0].frommsg.DisplayName);
				// All hits arrive from one contact, ID "1", named "Search results".
				Assert.Contains("<b>UIN:</b> 300003\r\n<b>Nickname:</b> Carol", rig.From("1"));
				// Exactly two hits for this city.
				Assert.Equal(2, rig.Got.Count);

				city.Text = "";
				nick.Text = "Nobody";
				Assert.Equal("Nobody was found.", Press(search, 5000));

				nick.Text = "";
				gender.SelectedIndex = 2;
				age.SelectedIndex = 3;
				Assert.Equal("The search is complete.", Press(search, 5000));
				// Got[2] is the first hit of this search, as the city search gave two messages
				// before it.
				Assert.StartsWith("<b>UIN:</b> 200002\r\n<b>Nickname:</b> Bob", rig.Got[2].msgtext);
				Assert.Contains("<b>Auth:</b> required\r\n<b>Status:</b> Offline\r\n<b>Gender:</b> Male\r\n<b>Age:</b> 34", rig.Got[2].msgtext);

				// offline nothing comes back: Cancel ends the search
				rig.Offline();
				// The results contact is never written to the contact list file.
				Assert.DoesNotContain("Search results", File.ReadAllText(rig.App.Dir + "contacts.cdb"));
				// Offline, no reply comes within 1 s. Cancel ends the pending search once, and a
				// second Cancel finds none to end.
				Assert.Null(Press(search, 1000));
				Assert.Equal("The search is cancelled.", Press(cancel));
				Assert.Null(Press(cancel));
			}
		}

		[Fact]
		public void ADroppedOrFailedConnectionMovesToTheNextServerOfTheListAfterFiveSeconds()
		{
			using (Rig rig = new Rig("AlwaysOnline"))
			{
				IcqServer next = rig.Server();
				// The first entry fails to connect, so the plugin must go on to the second.
				File.WriteAllLines(rig.App.Dir + "Plugins/icqservers.txt", new[] { "127.0.0.1:1", "127.0.0.1:" + next.LoginPort });
				rig.Start();
				// a profile change stops and starts every plugin
				mChatPlugin plugin = (mChatPlugin)Global.Plugins._plugins["mChat.Plugins.AlwaysOnline.AlwaysOnlinePlugin"];
				plugin.Stop();
				plugin.Start();
				rig.Online();
				Stopwatch sw = Stopwatch.StartNew();
				rig.Srv.DropAll();
				// About 5 s after the drop the first entry of the list is tried.
				Until(() => ConfigParser.Instance["icq_serverport"] == "1");
				Assert.InRange(sw.ElapsedMilliseconds, 4500, 7000);
				Until(() => next.IsOnline("100001") && rig.Icq.Connected(), 10000);
				// That entry fails, and another 5 s later the second one connects: 9.5 to 15 s in
				// all.
				Assert.InRange(sw.ElapsedMilliseconds, 9500, 15000);
				Assert.Equal(next.LoginPort.ToString(), ConfigParser.Instance["icq_serverport"]);
				Assert.Equal("127.0.0.1", ConfigParser.Instance["icq_server"]);
				// The old server no longer holds the account online.
				Assert.False(rig.Srv.IsOnline("100001"));
			}
		}
	}
}
