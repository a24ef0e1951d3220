using System;
using System.IO;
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
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				ConfigParser.Instance.settings_disabledplugins = "";
				var form = app.Start();
				ContactItem stranger = new ContactItem();
				stranger.ID = "999";
				stranger.options["Proto"] = "ICQ";
				stranger.options["AutoAdded"] = "True";
				Global.Contacts.Add(stranger);

				Global.NotifyQueue.onIncomingMessage(Incoming(stranger, "spam"));
				System.Windows.Forms.Application.DoEvents();
				Assert.Equal(1, form.tabControl.Count);
				Assert.Null(Global.Contacts.Find("ICQ:999"));
				Assert.Contains("refuse message from 999", File.ReadAllText(app.Dir + "mChat.log"));

				Global.NotifyQueue.onIncomingMessage(Incoming(Global.Contacts.Find("ICQ:111"), "hi"));
				System.Windows.Forms.Application.DoEvents();
				Assert.Equal(2, form.tabControl.Count);
			}
		}
	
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
			using (TestApp app = new TestApp("Profiles"))
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				ConfigParser.Instance.settings_disabledplugins = "";
				ConfigParser.Instance["marker"] = "work";
				var form = app.Start();
				Ui.Click(form, "Menu", "Fast options", "Options");
				Ui.Click(form, "Menu", "Profiles");
				var sheet = SettingsTab(form, "Profiles").tabsheet;
				sheet.Controls[4].Text = "Work";
				((System.Windows.Forms.Button)sheet.Controls[5]).PerformClick();
				Assert.True(File.Exists(app.Dir + "Work.config") && File.Exists(app.Dir + "Work.cdb"));
				Assert.True(Directory.Exists(app.Dir + "History_Work"));

				ConfigParser.Instance["marker"] = "home";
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
				Ui.Click(form, "Menu", "Cancel");
				Assert.Equal("Exit mChat?", Ui.Answer(System.Windows.Forms.DialogResult.Yes, () => Ui.Click(form, "Menu", "Close")));
				Assert.Equal(new[] { "Work", "Home" }, File.ReadAllLines(app.Dir + "profiles.txt", System.Text.Encoding.Unicode));
			}
		}
	}
}
