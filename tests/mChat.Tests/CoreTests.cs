using System;
using System.IO;
using System.Windows.Forms;
using mChat.Controls.fenlerenView;
using mChat.Core;
using Xunit;

namespace mChat.Tests
{
	public class CoreTests
	{
		static ContactItem Contact(string proto, string id, string name, string group)
		{
			ContactItem ci = new ContactItem();
			ci.ID = id;
			ci.DisplayName = name;
			ci.options["Proto"] = proto;
			ci.options["GroupName"] = group;
			return ci;
		}

		[Fact]
		public void StartShowsTheContactsOfTheContactFile()
		{
			using (TestApp app = new TestApp())
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { "Friends;111;Ann;1;0;5", "Work;bob@example.org;Bob;2;0;0", "Friends;222;Carl;1;1;6" });
				var form = app.Start();
				Assert.Same(form, Global.MainForm);
				var nodes = form.twContactList.Nodes;
				Assert.Equal(5, nodes.Count);
				Assert.Equal("<b>Friends</b>", nodes[0].Text);
				Assert.Equal(2, nodes[0].ChildCount);
				Assert.Equal("<b>Work</b>", nodes[3].Text);
				Assert.Equal("Bob", nodes[4].Text);
				Assert.Equal("JABBER", ((ContactItem)nodes[4].Tag).options["Proto"]);
				Assert.Equal("Contacts", form.tabControl.GetItem(0).Text);
				form.Close();
				Assert.Equal(3, File.ReadAllLines(app.Dir + "contacts.cdb").Length);
			}
		}

		[Fact]
		public void ConfigurationRoundTrip()
		{
			using (TestApp app = new TestApp())
			{
				ConfigParser cfg = ConfigParser.Instance;
				Assert.Null(cfg["no_such_key"]);
				Assert.Equal("x", cfg.ReadConfigValue("stored_default", "x"));
				Assert.Equal("x", cfg["stored_default"]);
				cfg["interface_color_tab_back"] = "1,2,3";
				Assert.Equal(System.Drawing.Color.FromArgb(1, 2, 3), cfg.ReadColorValue("interface_color_tab_back", System.Drawing.Color.Red));
				cfg["multi"] = "a=b";
				Assert.True(cfg.ReadBoolValue("flag", true));
				cfg.Save();
				cfg["multi"] = "changed";
				cfg.Load();
				Assert.Equal("a=b", cfg["multi"]);
				Assert.Equal("True", cfg["flag"]);
				Assert.Equal("Contacts", cfg.GetLangValue("[tab]CL"));
				Assert.Equal("[no]key", cfg.GetLangValue("[no]key"));
			}
		}

		[Fact]
		public void ContactFileRoundTrip()
		{
			using (TestApp app = new TestApp())
			{
				ContactList cl = Global.Contacts;
				ContactItem ann = Contact("ICQ", "111", "Ann;na", "Friends");
				ann.options["ServerGrpID"] = "7";
				ann.options["ServerID"] = "12";
				ann.nsave["InvList"] = "True";
				cl.Add(ann);
				cl.Add(Contact("JABBER", "bob@example.org", "Bob", ""));
				ContactItem auto = Contact("ICQ", "333", "333", "");
				auto.options["AutoAdded"] = "True";
				cl.Add(auto);
				ContactItem room = Contact("JABBER", "room@conf", "room", "");
				room.options["DenySave"] = "True";
				cl.Add(room);
				Assert.Throws<ArgumentException>(() => cl.Add(Contact("ICQ", "111", "again", "")));

				cl.Save(app.Dir + "a.cdb", false);
				cl.Save(app.Dir + "b.cdb", true);
				cl.Load(app.Dir + "a.cdb");
				Assert.Null(cl.Find("ICQ:333"));
				Assert.Null(cl.Find("room@conf", "JABBER"));
				ContactItem a = cl.Find("111", "ICQ");
				Assert.Equal("Annna", a.DisplayName);
				Assert.Equal("Friends", a.options["GroupName"]);
				Assert.Equal("7", a.options["ServerGrpID"]);
				Assert.Equal("12", a.options["ServerID"]);
				Assert.True(a.nsave.AsBool("InvList"));
				Assert.NotNull(cl.Groups["Friends"]);
				Assert.Equal("JABBER", cl.Find("JABBER:bob@example.org").options["Proto"]);
				cl.Load(app.Dir + "b.cdb");
				Assert.True(cl.Find("ICQ:333").options.AsBool("AutoAdded"));
				cl.Remove(cl.Find("ICQ:333"));
				Assert.Null(cl.Find("ICQ:333"));
			}
		}

		[Fact]
		public void PluginLoaderSkipsDisabledAndStartsTheOthers()
		{
			using (TestApp app = new TestApp("SaveDialogs"))
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				ConfigParser.Instance["SAVEDIALOGS_UINS"] = "ICQ:111";
				ConfigParser.Instance["interface_Saves_opened_dialogs"] = "False";
				ConfigParser.Instance.settings_disabledplugins = "mChat.Plugins.SaveDialogs.dll";
				var form = app.Start();
				Assert.Empty(Global.Plugins._plugins);
				Assert.Equal(1, form.tabControl.Count);
			}
			using (TestApp app = new TestApp("SaveDialogs"))
			{
				File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0" });
				ConfigParser.Instance["SAVEDIALOGS_UINS"] = "ICQ:111";
				ConfigParser.Instance["interface_Saves_opened_dialogs"] = "False";
				ConfigParser.Instance.settings_disabledplugins = "";
				object seen = "none";
				Global.NotifyQueue.OnAfterInitPlugins += e => { if (seen as string == "none") seen = e; };
				var form = app.Start();
				Assert.Single(Global.Plugins._plugins);
				Assert.Null(seen);
				Assert.Equal(2, form.tabControl.Count);
				Assert.Equal("Ann", form.tabControl.GetItem(1).Text);
			}
		}
	}
}
