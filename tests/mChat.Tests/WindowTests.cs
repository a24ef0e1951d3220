using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Controls.fenlerenView;
using mChat.Core;
using mChat.Interface;
using Xunit;

namespace mChat.Tests
{
	public class WindowTests
	{
		static gsForm StartWith(TestApp app, params string[] contacts)
		{
			File.WriteAllLines(app.Dir + "contacts.cdb", contacts);
			return app.Start();
		}

		[Fact]
		public void ListKeysToggleOptionsAndStoreThem()
		{
			using (TestApp app = new TestApp())
			{
				var form = StartWith(app, "Friends;111;Ann;1", "Friends;222;Bob;1");
				var list = form.twContactList;
				Assert.Equal(2, list.ColumnsCount);
				// Digit keys toggle a list option and store it at once. Key 3 turns TwoColumns off
				// from its starting True.
				Ui.Key(list, Keys.D1);
				Assert.Equal("True", ConfigParser.Instance["interface_HideOffline"]);
				Assert.False(list.Nodes[1].Visible);
				Ui.Key(list, Keys.D2);
				Assert.Equal("True", ConfigParser.Instance["interface_disablegroups"]);
				Assert.DoesNotContain(list.Nodes.Values, n => n.IsGroup);
				Ui.Key(list, Keys.D3);
				Assert.Equal("False", ConfigParser.Instance["interface_TwoColumns"]);
				Assert.Equal(1, list.ColumnsCount);
				// 0 exits, after asking.
				Assert.Equal("Exit mChat?", Ui.Answer(DialogResult.No, () => Ui.Key(list, Keys.D0)));
				Assert.True(form.Visible);
				Ui.Answer(DialogResult.Yes, () => Ui.Key(list, Keys.D0));
				// Exiting may hide the window or dispose it; either counts.
				Assert.True(form.IsDisposed || !form.Visible);
			}
		}

		[Fact]
		public void AddGroupRefusesADuplicateAndRenameGroupRenamesIt()
		{
			using (TestApp app = new TestApp())
			{
				var form = StartWith(app, "Friends;111;Ann;1");
				Ui.Click(form, "Menu", "Edit", "Add group");
				form.cPanel.Controls.OfType<TextBox>().First().Text = "Work";
				Ui.Click(form, "Ok");
				Assert.NotNull(Global.Contacts.Groups["Work"]);
				// Group rows show the group name between <b> tags.
				Assert.Contains(form.twContactList.Nodes.Values, n => n.Text == "<b>Work</b>");

				Ui.Click(form, "Menu", "Edit", "Add group");
				form.cPanel.Controls.OfType<TextBox>().First().Text = "Work";
				// A duplicate group name is refused with a box reading "exist".
				Assert.Equal("exist", Ui.Answer(DialogResult.OK, () => Ui.Click(form, "Ok")));

				form.twContactList.SelectedNode = form.twContactList.Nodes.Values.First(n => n.Text == "<b>Work</b>");
				Ui.Click(form, "Menu", "Edit", "Rename group");
				Assert.Equal("Work", form.cPanel.Controls.OfType<TextBox>().First().Text);
				form.cPanel.Controls.OfType<TextBox>().First().Text = "Job";
				Ui.Click(form, "Ok");
				Assert.Equal("<b>Job</b>", form.twContactList.SelectedNode.Text);
			}
		}

		static fenlerenViewTreeSettings OpenSettings(gsForm form)
		{
			Ui.Click(form, "Menu", "Fast options", "Options");
			// The settings tabs are the fenlerenTab that is not tabControl; the first item holds
			// the settings tree.
			return form.Controls.OfType<fenlerenTab>().First(t => t != form.tabControl).GetItem(0).tabsheet.Controls.OfType<fenlerenViewTreeSettings>().First();
		}

		static fenlerenViewTreeNode Row(fenlerenViewTreeSettings tree, string key)
		{
			// value[1] is the row's setting key; First throws when no row has it.
			return tree.Nodes.Values.First(n => n.Tag is fenlerenViewTreeSettingsData && ((fenlerenViewTreeSettingsData)n.Tag).value[1] == key);
		}

		[Fact]
		public void SettingsOkWritesAndAppliesAndCancelLeavesTheConfiguration()
		{
			using (TestApp app = new TestApp())
			{
				var form = StartWith(app, "Friends;111;Ann;1");
				var tree = OpenSettings(form);
				var langRow = (fenlerenViewTreeSettingsData)Row(tree, "interface_langfile").Tag;
				// From index 6 on, value lists the row's choices; english.lang is the only
				// language file in the app folder.
				Assert.Equal(new[] { "english.lang" }, langRow.value.Skip(6).ToArray());
				Assert.Contains("default", ((fenlerenViewTreeSettingsData)Row(tree, "interface_viewstyle_current").Tag).value.Skip(6));
				tree.SelectedNode = Row(tree, "interface_TwoColumns");
				// Return flips the boolean row. Cancel must discard that and remove the settings
				// tabs.
				Ui.Key(tree, Keys.Return);
				Ui.Click(form, "Menu", "Cancel");
				Assert.Equal("True", ConfigParser.Instance["interface_TwoColumns"]);
				Assert.Same(form.tabControl, form.Controls.OfType<fenlerenTab>().Single());

				tree = OpenSettings(form);
				tree.SelectedNode = Row(tree, "interface_TwoColumns");
				Ui.Key(tree, Keys.Return);
				Ui.Click(form, "Ok");
				Assert.Equal("False", ConfigParser.Instance["interface_TwoColumns"]);
				Assert.Contains("interface_TwoColumns=False", File.ReadAllText(app.Dir + "mChat.config"));
				// Ok also reapplies the title, built from RunningDevice "MSP".
				Assert.Equal("mChat MSP beta", form.Text);
			}
		}

		[Fact]
		public void SettingsCancelDetachesEveryControlOfAPluginTab()
		{
			using (TestApp app = new TestApp("Profiles"))
			{
				var form = StartWith(app);
				OpenSettings(form);
				fenlerenTab tabs = form.Controls.OfType<fenlerenTab>().First(t => t != form.tabControl);
				// The controls are collected before Cancel because after it the sheets are no
				// longer reachable.
				Control[] held = Enumerable.Range(0, tabs.Count).SelectMany(i => tabs.GetItem(i).tabsheet.Controls.Cast<Control>()).ToArray();
				Assert.True(held.Length > 2);
				Ui.Click(form, "Menu", "Cancel");
				// Each control is taken off its sheet before the tabs are disposed.
				Assert.DoesNotContain(held, c => c.Parent != null || c.IsDisposed);
			}
		}

		[Fact]
		public void SmileyGridTakesAStraySpaceAndARebuild()
		{
			using (TestApp app = new TestApp("Chat"))
			{
				// Has a double space and a final ":-(" with no index, which the grid must skip.
				File.WriteAllText(app.Dir + "smileys.config", ":-) 0  ;-) 1 :-( \n");
				var form = StartWith(app);
				object grid = typeof(gsForm).GetField("GridSmiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
				grid.GetType().GetMethod("CalcSizes").Invoke(grid, null);
				Assert.Equal(":-)", grid.GetType().GetMethod("GetSmiletext").Invoke(grid, null));
				// A word with no index leaves no smiley: Enter then inserts nothing.
				ConfigParser.Instance.settings_smileys = ":-)";
				grid.GetType().GetMethod("CalcSizes").Invoke(grid, null);
				// Moves the selection off the only smiley; with no cell there, GetSmiletext gives
				// null.
				Ui.Key((Control)grid, Keys.Down);
				Assert.Null(grid.GetType().GetMethod("GetSmiletext").Invoke(grid, null));
			}
		}

		[Fact]
		public void ClosingAChatTabTellsThePluginsWhichContact()
		{
			using (TestApp app = new TestApp())
			{
				var form = StartWith(app, "Friends;111;Ann;1");
				object closed = null;
				Global.NotifyQueue.OnCloseContactDialog += o => closed = o;
				ContactItem ann = Global.Contacts.Find("ICQ:111");
				// The contact's list node is kept under its "interface" entry.
				form.twContactList.SelectedNode = ((ContactIFace)ann["interface"]).node;
				Ui.Click(form, "Message");
				// Closing the chat tab must pass the ContactItem itself to OnCloseContactDialog.
				Ui.Click(form, "Menu", "Close");
				Assert.Same(ann, closed);
			}
		}

		[Fact]
		public void AboutShowsTheVersionsAndTheLogo()
		{
			using (TestApp app = new TestApp())
			{
				var form = StartWith(app);
				Ui.Click(form, "Menu", "Screens", "About");
				Assert.Equal("© zaldaVio.com 2008", form.Text);
				// The About screen must show exactly one picture, the logo, 220 pixels wide.
				Assert.Equal(220, form.cPanel.Controls.OfType<PictureBox>().Single().Image.Width);
				Assert.Contains("mChat core v.1.0.0.0", form.cPanel.Controls.OfType<Label>().Last().Text);
				Ui.Click(form, "Ok");
				Assert.True(form.tabControl.Visible);
			}
		}
	}
}
