/*
 * Builds a settings screen on a parent form and applies it. CreateConfig must run first: it sets
 * the parent and creates the tab control. It then fills a settings tree from pipe-delimited rows
 * for the core options and for each plugin implementing mChatConfigControlPlugin, and builds a
 * menu with OK, a tab-jump submenu and Cancel. OK and Cancel pass control back to the parent's
 * CloseSettings. ReadConfig copies the chosen values into ConfigParser, lets plugins read their
 * own settings and raises a reload notification. DestroyConfig closes plugin pages and detaches
 * their controls before disposing the tab control.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Controls.fenlerenView;
using mChat.Core;
using mChat.Interface;

namespace mChat.CfgView
{
	public class ConfigView
	{
		#region Variables

		private Hashtable controls = new Hashtable();

		/// <summary>
		/// Maps a section name to the node collection returned by GetNodes when that section was
		/// added; ReadConfig walks every entry.
		/// </summary>
		private Hashtable sections = new Hashtable();

		/// <summary>
		/// Assigned only in CreateConfig, so the other methods need that call first.
		/// </summary>
		private gsForm parent;
		public MainMenu MainMenuConfig = new MainMenu();


		public fenlerenTab tabControl;

		private MenuItem miOk = new MenuItem();
		private MenuItem miMenu = new MenuItem();
		private MenuItem miCancel = new MenuItem();

		private fenlerenTabItem ti;
		public fenlerenViewTreeSettings treeSettings;

		#endregion
		#region Functions

		public ConfigView()
		{
			miOk.Text = ConfigParser.Instance.GetLangValue("[mi]ok");
			miMenu.Text = ConfigParser.Instance.GetLangValue("[mi]menu");
			miCancel.Text = ConfigParser.Instance.GetLangValue("[mi]cancel");

			miOk.Click += MiDlgCliked;
			miCancel.Click += MiDlgCliked;
		}

		/// <summary>
		/// OK closes with true; any other sender, in practice Cancel, closes with false.
		/// </summary>
		private void MiDlgCliked(object sender, EventArgs e)
		{
			if (sender == this.miOk)
			{
				parent.CloseSettings(true);
			}
			else
			{
				parent.CloseSettings(false);
			}
		}


		/// <summary>
		/// Matches tabs by caption against the clicked item's text. When captions repeat, each
		/// match is selected in turn, so the last one wins.
		/// </summary>
		private void MiTabsCliked(object sender, EventArgs e)
		{
			var mi = sender as MenuItem;
			for (int i = 0; i < tabControl.Count; i++)
			{
				if(tabControl.GetItem(i).Text == mi.Text)
				{
					tabControl.SelectedIndex = i;
					tabControl.Selected.tabsheet.Controls[0].Focus();
				}
			}
		}

		/// <summary>
		/// The order matters. The tree must be on its tab before rows are added, and plugins may
		/// add tabs in StartConfig. The tab submenu is built only after plugins run, so their tabs
		/// get entries too.
		/// </summary>
		public void CreateConfig(gsForm par)
		{
			MainMenuConfig.MenuItems.Add(miOk);
			MainMenuConfig.MenuItems.Add(miMenu);
			parent = par;

			tabControl = new fenlerenTab();
			tabControl.TabIcons = parent.tabControl.TabIcons;
			tabControl.Bounds = par.ClientRectangle;

			ti = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[stab]interface"), Color.LightGray);
			// Sized one pixel shorter than the tab sheet.
			Rectangle r = new Rectangle(0, 0, ti.tabsheet.ClientRectangle.Width, ti.tabsheet.ClientRectangle.Height - 1);

			treeSettings = new fenlerenViewTreeSettings(r, 16);
			// Kept hidden while rows are added; it is shown again once the menu is built.
			treeSettings.Visible = false;

			treeSettings.Images = parent.twContactList.Images;
			treeSettings.DefaultBackColor = Color.FromArgb(236, 253, 242);

			ti.tabsheet.Controls.Add(treeSettings);
			AddMainPage();
			// The core rows must already be in the tree when this section is registered.
			AddNewSection("mChat");

			IDictionaryEnumerator _enum;

			// A plugin contributes only if it implements mChatConfigControlPlugin and its
			// StartConfig returns a section with a non-empty name.
			_enum = Global.Plugins._plugins.GetEnumerator();

			while (_enum.MoveNext())
			{
				Type[] interf = _enum.Value.GetType().GetInterfaces();

				foreach (Type t in interf)
				{
					if (t == typeof (mChatConfigControlPlugin))
					{
						fenlerenViewTreeSettings_Section s =
							(_enum.Value as mChatConfigControlPlugin).StartConfig(tabControl);
						if (s != null && s.name != string.Empty)
						{
							// Prefixes the first field of each row with the plugin name. For
							// example, name "X" and row "A|k|..." become "[<b>X</b>] A|k|...".
							for (int i = 0; i < s.value.Length; i++)
							{
								s.value[i] = "[<b>" + s.name + "</b>] " + s.value[i];
							}
							treeSettings.AddSettingsNode(s.value);
							// Hashtable.Add throws ArgumentException if two sections share a name,
							// including a plugin named "mChat".
							AddNewSection(s.name);
						}
					}
				}
			}

			// Refreshes once, after all core and plugin rows are in.
			treeSettings.ForceRefreshItems();
			ShowConfig();

			for (int i = 0; i < tabControl.Count; i++)
			{
				MenuItem mi = new MenuItem();
				mi.Click += this.MiTabsCliked;
				mi.Text = tabControl.GetItem(i).Text;
				miMenu.MenuItems.Add(mi);
			}
			MenuItem mi1 = new MenuItem();
			mi1.Text = "-";
			miMenu.MenuItems.Add(mi1);
			miMenu.MenuItems.Add(miCancel);
			
			treeSettings.Visible = true;
			if (treeSettings.Nodes.Count > 0)
			{
				treeSettings.SelectedNode = treeSettings.Nodes[0];
			}
			treeSettings.Focus();
		}

		/// <summary>
		/// The name is the key in sections; a duplicate throws.
		/// </summary>
		private void AddNewSection(string sect)
		{
			fenlerenViewNodeCollection nd = treeSettings.GetNodes();
			sections.Add(sect, nd);
		}

		/// <summary>
		/// Joins the names of files in the application path that match the mask with "|", then
		/// substitutes them for {0} in dt[index]. For example, a.lang and b.lang give
		/// "a.lang|b.lang". With no matches the placeholder becomes empty.
		/// </summary>
		private void FillByMask(string[] dt, int index, string mask)
		{
			string pool = string.Empty;
			string[] files = Directory.GetFiles(ConfigParser.Instance.settings_apppath, mask);

			foreach (string file in files)
			{
				var fi = new FileInfo(file);
				if (pool != string.Empty)
				{
					pool += "|";
				}
				pool += fi.Name;
			}

			dt[index] = string.Format(dt[index], pool);
		}

		/// <summary>
		/// Lists .jpg files, then .bmp, then .gif, and always appends "Empty" as the last choice.
		/// With no pictures the list is just "Empty".
		/// </summary>
		private void FillByMaskPic(string[] dt, int index)
		{
			string pool = string.Empty;
			string[] files = Directory.GetFiles(ConfigParser.Instance.settings_apppath, "*.jpg");
			string[] files1 = Directory.GetFiles(ConfigParser.Instance.settings_apppath, "*.bmp");
			string[] files2 = Directory.GetFiles(ConfigParser.Instance.settings_apppath, "*.gif");

			foreach (string file in files)
			{
				var fi = new FileInfo(file);
				if (pool != string.Empty)
				{
					pool += "|";
				}
				pool += fi.Name;
			}
			foreach (string file in files1)
			{
				var fi = new FileInfo(file);
				if (pool != string.Empty)
				{
					pool += "|";
				}
				pool += fi.Name;
			}
			foreach (string file in files2)
			{
				var fi = new FileInfo(file);
				if (pool != string.Empty)
				{
					pool += "|";
				}
				pool += fi.Name;
			}

			if (pool != string.Empty)
			{
				pool += "|";
			}
			pool += "Empty";
			dt[index] = string.Format(dt[index], pool);
		}

		#region Data filling
		private void AddMainPage()
		{
			string sect1 = ConfigParser.Instance.GetLangValue("[s]mainsect");
			string sect2 = ConfigParser.Instance.GetLangValue("[s]contsect");
			string sect3 = ConfigParser.Instance.GetLangValue("[s]dialogsect");
			string sect4 = ConfigParser.Instance.GetLangValue("[s]notifysect");

			// The second field of each row is the ConfigParser key that ReadConfig writes to, and
			// the third is a language key. A trailing "{0}" marks a choice list filled in below.
			// The indexes 3, 14 and 19 must match the positions of the langfile, CL_back_pic and
			// viewstyle rows, so inserting a row shifts them.
			string[] dt = new string[]
				{
					sect1 + "|interface_Saves_opened_dialogs|[s]Saves_opened_dialogs|10|1|True",
					sect1 + "|interface_config_cache|[s]config_cache|10|1|True",
					sect1 + "|interface_СonfirmExit|[s]СonfirmExit|10|1|True",
					sect1 + "|interface_langfile|[s]langfile|30|3|english.lang|{0}",
					sect2 + "|interface_show_xstatus_and_client|[s]show_xstatus_and_client|10|1|False",
					sect2 + "|interface_show_xstatus|[s]show_xstatus_ico|10|1|True",
					sect2 + "|interface_show_clientico|[s]showclientico|10|1|True",
					sect2 + "|interface_save_autoadded|[s]save_autoadded|10|1|True",
					sect2 + "|interface_SharikEnable|[s]SharikEnable|10|1|True",
					sect2 + "|interface_showcounters|[s]showcounters|10|1|True",
					sect2 + "|interface_hide_empty_groups|[s]HideEmptyGroups|10|1|True",
					sect2 + "|interface_disablegroups|[s]DisableGroups|10|1|False",
					sect2 + "|interface_TwoColumns|[s]TwoColumns|10|1|False",
					sect2 + "|interface_HideOffline|[s]HideOffline|10|1|False",
					sect2 + "|interface_CL_back_pic|[s]CL_back_pic|30|3|1.png|{0}",
					sect3 + "|interface_msgfontsize|[s]msgfontsize|10|2|8",
					sect3 + "|interface_logname|[s]logname|30|2|You",
					sect3 + "|interface_showtime|[s]showtimeinlog|10|1|True",
					sect3 + "|interface_animate_smileys|[s]animate_smileys|10|1|True",
					sect3 + "|interface_viewstyle_current|[s]viewstyle|30|3|New Chat|{0}",
					sect4 + "|interface_SwitchToIncMsg|[s]SwitchToIncMsg|10|1|False",
					sect4 + "|interface_sound_enable_online|[s]sound_enable_online|10|1|False",
					sect4 + "|interface_sound_enable_mess|[s]sound_enable_mess|10|1|False"
				};

			FillByMask(dt, 3, "*.lang");
			FillByMaskPic(dt, 14);

			// The view-style choices are the keys of the registered dialogs, joined with "|".
			IDictionaryEnumerator _enum = Global.RegisteredDialogs.Values.GetEnumerator();
			string pool = string.Empty;

			while (_enum.MoveNext())
			{
				if (pool != string.Empty)
				{
					pool += "|";
				}
				pool += (string)_enum.Key;
			}

			dt[19] = string.Format(dt[19], pool);
			pool = string.Empty;

			treeSettings.AddSettingsNode(dt);
		}
		#endregion

		public void ShowConfig()
		{
			// Focuses the first control on the selected tab's sheet, so that sheet must hold at
			// least one control or the indexer throws.
			parent.Controls.Add(tabControl);
			tabControl.Selected.tabsheet.Controls[0].Focus();
			Cursor.Current = Cursors.Default;
			parent.Text = ConfigParser.Instance.GetLangValue("[cap]settings");
		}

		public void HideConfig()
		{
			parent.Controls.Remove(tabControl);
		}

		/// <summary>
		/// Stores every non-group, non-label node's selected value as a string under its key. Label
		/// rows are skipped.
		/// </summary>
		public void ReadConfig()
		{
			foreach (fenlerenViewNodeCollection c in sections.Values)
			{
				for (int j = 0; j < c.Values.Count; j++)
				{
					fenlerenViewTreeNode nd = c.Values[j];

					if (!nd.IsGroup)
					{
						fenlerenViewTreeSettingsData d = (fenlerenViewTreeSettingsData)nd.Tag;

						if (d.ControlStyle != fenlerenViewControlTypes.Label)
						{
							string val = d.selected_value;
							ConfigParser.Instance[d.value[1]] = val;
						}
					}
				}
			}

			IDictionaryEnumerator _enum;

			_enum = Global.Plugins._plugins.GetEnumerator();

			while (_enum.MoveNext())
			{
				Type[] interf = _enum.Value.GetType().GetInterfaces();

				foreach (Type t in interf)
				{
					if (t == typeof (mChatConfigControlPlugin))
					{
						// One failing plugin is logged with its name and stack trace, and the loop
						// goes on to the next plugin.
						try
						{
							(_enum.Value as mChatConfigControlPlugin).ReadConfig();
						}
						catch (Exception e)
						{
							ConfigParser.Instance.Log("exception " + e.Message + " on ReadConfig." + (_enum.Value as mChatPlugin).Name());
							ConfigParser.Instance.Log(e.StackTrace);
						}
					}
				}
			}

			// Raised only after every core and plugin value is stored.
			Global.NotifyQueue.onReloadConfig(null);
		}


		public void DestroyConfig()
		{
			for (int i = 0; i < tabControl.Count; i++)
			{
				object o = tabControl.GetItem(i).Tag;

				// A non-null tab Tag is treated as the plugin that owns that page.
				if (o != null)
				{
					(o as mChatConfigControlPlugin).CloseConfig();
				}

				// A copy is walked, since removing from the collection being walked skips controls.
				foreach (Control c in new ArrayList(tabControl.GetItem(i).tabsheet.Controls))
				{
					// Each control is detached and unparented so that disposing the tab control
					// does not dispose it along with its children.
					tabControl.GetItem(i).tabsheet.Controls.Remove(c);
					c.Parent = null;
				}
			}

			tabControl.Dispose();
			GC.Collect();
		}
		#endregion
	}
}
