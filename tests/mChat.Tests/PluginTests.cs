using System;
using System.IO;
using System.Linq;
using mChat.Core;
using Xunit;

namespace mChat.Tests
{
	public class PluginTests
	{
		static mChatMessage Incoming(ContactItem from, string text)
		{
			mChatMessage m = new mChatMessage();
			m.frommsg = from;
			m.msgtext = text;
			return m;
		}

		[Fact]
		public void OnlyCLMessagesRefusesAnAutoAddedSender()
		{
			using (TestApp app = new TestApp("OnlyCLMessages"))
			{
				// The only listed contact, found later as ICQ:111, so a message from it has a
				// known sender to compare against the stranger.
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				ConfigParser.Instance.settings_disabledplugins = "";
				var form = app.Start();
				ContactItem stranger = new ContactItem();
				stranger.ID = "999";
				stranger.options["Proto"] = "ICQ";
				// AutoAdded marks a sender who is not on the list. The plugin must drop that
				// message, remove the sender from the list and log the refusal, so no chat tab
				// opens.
				stranger.options["AutoAdded"] = "True";
				Global.Contacts.Add(stranger);

				Global.NotifyQueue.onIncomingMessage(Incoming(stranger, "spam"));
				// Pumps queued window work so the tab count is read after the message has been
				// handled.
				System.Windows.Forms.Application.DoEvents();
				Assert.Equal(1, form.tabControl.Count);
				Assert.Null(Global.Contacts.Find("ICQ:999"));
				Assert.Contains("refuse message from 999", File.ReadAllText(app.Dir + "mChat.log"));

				// A listed contact still gets a tab, so the refusal is limited to auto-added
				// senders.
				Global.NotifyQueue.onIncomingMessage(Incoming(Global.Contacts.Find("ICQ:111"), "hi"));
				System.Windows.Forms.Application.DoEvents();
				Assert.Equal(2, form.tabControl.Count);
			}
		}
	
		/// <summary>
		/// Searches every fenlerenTab on the form. It returns null when no item has this caption,
		/// so a wrong caption fails at the caller's .tabsheet.
		/// </summary>
		static mChat.Controls.fenlerenTabItem SettingsTab(System.Windows.Forms.Form form, string caption)
		{
			foreach (System.Windows.Forms.Control c in form.Controls)
			{
				mChat.Controls.fenlerenTab tab = c as mChat.Controls.fenlerenTab;
				if (tab != null)
					for (int i = 0; i < tab.Count; i++)
						if (tab.GetItem(i).Text == caption)
							return tab.GetItem(i);
			}
			return null;
		}

		[Fact]
		public void ProfilesSavesAndSwitchesProfiles()
		{
			using (TestApp app = new TestApp("Profiles", "Smiles"))
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				// Starts with no profile list, so the file at the end holds exactly the two
				// profiles saved here.
				File.Delete(app.Dir + "profiles.txt");
				ConfigParser.Instance.settings_disabledplugins = "";
				// Only this test writes marker, so its value shows which profile's configuration
				// is loaded.
				ConfigParser.Instance["marker"] = "work";
				var form = app.Start();
				// A plugin that fails to start is logged rather than thrown; this catches a
				// Profiles plugin that did not load.
				Assert.False(File.Exists(app.Dir + "mChat.log") && File.ReadAllText(app.Dir + "mChat.log").Contains("failed to start"));
				Ui.Click(form, "Menu", "Fast options", "Options");
				Ui.Click(form, "Menu", "Profiles");
				var sheet = SettingsTab(form, "Profiles").tabsheet;
				// The sheet's controls are reached by position: 4 and 5 save under a name, 1 and 2
				// load one. Reordering the sheet breaks these indexes.
				sheet.Controls[4].Text = "Work";
				((System.Windows.Forms.Button)sheet.Controls[5]).PerformClick();
				Assert.True(File.Exists(app.Dir + "Work.config") && File.Exists(app.Dir + "Work.cdb"));
				Assert.True(Directory.Exists(app.Dir + "History_Work"));

				ConfigParser.Instance["marker"] = "home";
				// Home is saved without Ann, so loading Work must bring her back and put her first
				// in the list.
				Global.Contacts.Remove(Global.Contacts.Find("ICQ:111"));
				sheet.Controls[4].Text = "Home";
				((System.Windows.Forms.Button)sheet.Controls[5]).PerformClick();

				sheet.Controls[1].Text = "Work";
				((System.Windows.Forms.Button)sheet.Controls[2]).PerformClick();
				System.Windows.Forms.Application.DoEvents();
				Assert.Equal("work", ConfigParser.Instance["marker"]);
				Assert.Equal("Work", ConfigParser.Instance["profiles_current"]);
				Assert.NotNull(Global.Contacts.Find("ICQ:111"));
				Assert.Equal("Ann", form.twContactList.Nodes[0].Text);
				// Loading a profile that was never saved keeps Work current and leaves
				// mChat.config in place.
				sheet.Controls[1].Text = "Nowhere";
				((System.Windows.Forms.Button)sheet.Controls[2]).PerformClick();
				Assert.True(File.Exists(app.Dir + "mChat.config"));
				Assert.Equal("Work", ConfigParser.Instance["profiles_current"]);
				Ui.Click(form, "Menu", "Cancel");
				// Exiting writes profiles.txt in the order the profiles were saved, as UTF-16
				// text.
				Assert.Equal("Exit mChat?", Ui.Answer(System.Windows.Forms.DialogResult.Yes, () => Ui.Click(form, "Menu", "Close")));
				Assert.Equal(new[] { "Work", "Home" }, File.ReadAllLines(app.Dir + "profiles.txt", System.Text.Encoding.Unicode));
			}
		}
	
		/// <summary>
		/// Opens the plugin folder's shell library directly to read which sound the plugin asked it
		/// to play.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libdl.so.2")]
		static extern IntPtr dlopen(string file, int mode);
		[System.Runtime.InteropServices.DllImport("libdl.so.2")]
		static extern IntPtr dlsym(IntPtr handle, string name);
		delegate int Played(byte[] name, int size);

		[Fact]
		public void VibratePlaysThePatternOnTheLed()
		{
			using (TestApp app = new TestApp("Vibrate"))
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				// A double space and a letter without its number are passed over.
				ConfigParser.Instance["vibration_config_Force"] = "v30  p20 v10 p";
				ConfigParser.Instance["vibration_config_Standart"] = "v5";
				var form = app.Start();
				Ui.Click(form, "Menu", "Fast options", "Vibration");
				Assert.Equal("True", ConfigParser.Instance["vibration_enabled"]);
				OpenNETCF.WindowsCE.Forms.Led.ClearLog();
				mChatMessage m = Incoming(Global.Contacts.Find("ICQ:111"), "hi");
				// The Silent message and the Balloon message together must leave exactly four
				// entries, all on led 1.
				m.InterfaceNotification = mChatMessageNotificationType.Silent;
				Global.NotifyQueue.onReceiveMessage(m);
				m = Incoming(Global.Contacts.Find("ICQ:111"), "hi");
				m.InterfaceNotification = mChatMessageNotificationType.Balloon;
				Global.NotifyQueue.onReceiveMessage(m);
				// The pattern plays while the window is pumped, so the log is polled until it
				// settles.
				Ui.Until(() => OpenNETCF.WindowsCE.Forms.Led.Log.Length == 4, 5000);
				var log = OpenNETCF.WindowsCE.Forms.Led.Log;
				Assert.Equal(new[] { "1 On", "1 Off", "1 On", "1 Off" }, Array.ConvertAll(log, e => e.Led + " " + e.State));

				// The Samsung type vibrates through the shell's sound call instead.
				ConfigParser.Instance["vibration_type"] = "Samsung";
				((mChatConfigControlPlugin)Global.Plugins._plugins["mChat.Plugins.Vibrate.VibratePlugin"]).ReadConfig();
				Global.NotifyQueue.onReceiveMessage(Incoming(Global.Contacts.Find("ICQ:111"), "hi"));
				Played played = (Played)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(
					dlsym(dlopen(app.Dir + "Plugins/libaygshell.so", 2), "aygshell_played"), typeof(Played));
				byte[] name = new byte[32];
				// The call arrives asynchronously, so the library's record is polled before it is
				// checked.
				Ui.Until(() => played(name, 32) == 1, 5000);
				Assert.Equal(1, played(name, 32));
				// The buffer is zero-filled past the name, so trailing zeros are trimmed before
				// comparing.
				Assert.Equal("*vibrate*", System.Text.Encoding.UTF8.GetString(name).TrimEnd('\0'));
			}
		}
	
		[Fact]
		public void VibrateSettingsAreSavedOnOk()
		{
			using (TestApp app = new TestApp("Vibrate"))
			{
				var form = app.Start();
				Ui.Click(form, "Menu", "Fast options", "Options");
				// cfview is private, so the settings tree is reached by reflection.
				var tree = ((mChat.CfgView.ConfigView)typeof(mChat.Interface.gsForm).GetField("cfview", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).treeSettings;
				foreach (var node in tree.Nodes.Values)
				{
					var d = node.Tag as mChat.Controls.fenlerenView.fenlerenViewTreeSettingsData;
					// Rows without settings data carry no key and are skipped.
					if (d == null)
						continue;
					tree.SelectedNode = node;
					if (d.value[1] == "vibration_config_Standart")
					{
						// Return opens an inline TextBox editor on the row; Return in the editor
						// commits the text.
						Ui.Key(tree, System.Windows.Forms.Keys.Return);
						var editor = tree.Controls.OfType<System.Windows.Forms.TextBox>().First();
						editor.Text = "v7 p7 v7";
						Ui.Key(editor, System.Windows.Forms.Keys.Return);
					}
					if (d.value[1] == "vibration_type")
						Ui.Key(tree, System.Windows.Forms.Keys.Right);
				}
				// Neither the configuration nor the file changes before Ok.
				Ui.Click(form, "Ok");
				Assert.Equal("v7 p7 v7", ConfigParser.Instance["vibration_config_Standart"]);
				Assert.Equal("Toshiba G900", ConfigParser.Instance["vibration_type"]);
				Assert.Contains("vibration_config_Standart=v7 p7 v7", File.ReadAllText(app.Dir + "mChat.config"));
			}
		}
	}
}
