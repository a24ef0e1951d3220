/*
 * Manages named configuration profiles for the chat client. Each profile is a pair of files in the
 * application folder: a copy of mChat.config and a contact database. The list of names is kept in
 * profiles.txt. On its first call, Start adds a submenu under the settings toolbar button; every
 * call then reloads the list and rebuilds the menu, and Stop writes the list back. StartConfig
 * builds a settings tab whose buttons either switch profiles or save the current settings under a
 * new or existing name. Switching disconnects each protocol, saves the outgoing profile, copies
 * the chosen config over mChat.config, reloads config and contacts, and restarts each plugin.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Core;

namespace mChat.Plugins.Profiles
{
	public class ProfilePlugin : mChatPlugin, mChatConfigControlPlugin
	{
		/// <summary>
		/// Set by StartConfig and used by btSaveProfile_Click to reach every tab item; it stays
		/// null until the settings tab has been built.
		/// </summary>
		fenlerenTab _tabcontrol;
		GSMenuItem plist=null;
		/// <summary>
		/// Start runs again whenever ChangeProfile restarts all plugins, so this flag keeps the
		/// submenu from being added more than once.
		/// </summary>
		bool _firstrun=true;
		public ProfilePlugin()
		{			
		}		

		#region mChatPlugin Members

		public string Name()
		{
			return ("Profiles manager v.0.1");
		}

		public void Start()
		{
			if (_firstrun)
			{
				foreach (ToolBarButton _b in Global.MainToolBar.Buttons)
				{
					gsToolBarButton tb=(gsToolBarButton)_b;
					if (tb.FunctionName=="INTF_SETTINGS") 
					{
						plist=new GSMenuItem();		
										
						plist.Text=ConfigParser.Instance.GetLangValue("[plug.profiles]menutext");					
						tb.DropDownMenu.MenuItems.Add (plist); 
					}
				}
				_firstrun=false;
			}
			ReadProfilesList();
			RefreshMenu();
		}

		private void RefreshMenu()
		{
			// The menu exists only where the toolbar has a settings button (not on MSP).
			if (plist == null)
				return;
			plist.MenuItems.Clear();
			foreach (string pname in _profiles.Values)
			{
				GSMenuItem item=new GSMenuItem();
				item.Text=pname;
				// Only the item whose text equals the stored profiles_current value is shown
				// checked.
				item.Checked=pname==ConfigParser.Instance.ReadConfigValue("profiles_current","");
				item.Click+=new EventHandler(MenuItem_Click);
				plist.MenuItems.Add (item);
			}
		}

		public void Stop()
		{		
			SaveProfilesList();
		}
		#endregion

		#region mChatConfigControlPlugin Members


		public void CloseConfig()
		{
		}

		public void ReadConfig()
		{		
		}

		/// <summary>
		/// Keyed by "profiles_cb" and "profiles_newname". It is cleared at the start of StartConfig
		/// because Hashtable.Add throws on a key that is already present.
		/// </summary>
		Hashtable controls=new Hashtable();
		/// <summary>
		/// Maps each profile name to itself, so it works as a set; Values come back in hashtable
		/// order, not in file order.
		/// </summary>
		Hashtable _profiles =new Hashtable();
		public fenlerenViewTreeSettings_Section StartConfig(mChat.Controls.fenlerenTab tabControl)
		{
			_tabcontrol=tabControl;
			controls.Clear();
			// Heights are doubled in VGA mode unless QVGA is forced, so a 20-pixel label becomes
			// 40.
			int scale=(ConfigParser.Instance.settings_vgamode && !ConfigParser.Instance.settings_force_qvgamode) ? 2:1;
			// Running top offset: each control is placed at t, then t grows by that control's
			// height.
			int t=2;
			fenlerenTabItem item=tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.profiles]profilestab"),System.Drawing.Color.LightGray);						
			item.Tag=this;
			
			
			Label label=new Label();			
			item.tabsheet.Controls.Add(label);
			label.Left=2;
			label.Top=t;
			label.Text=ConfigParser.Instance.GetLangValue("[plug.profiles]profilename");
			label.Height=label.Height*scale;
			label.Width=item.tabsheet.ClientRectangle.Width;
			t+=label.Height;

			ComboBox ch=new ComboBox();						
			ch.Left=0;		
			ch.Width=item.tabsheet.ClientRectangle.Width;
			ch.Top=t;					
			item.tabsheet.Controls.Add(ch);
			controls.Add("profiles_cb",ch);
			t+=ch.Height;	
			foreach (string s in _profiles.Values)			
				ch.Items.Add(s);			
			// Setting Text rather than a selection shows the current name even when it is not in
			// the list.
			ch.Text=ConfigParser.Instance.ReadConfigValue("profiles_current","");
			item.tabsheet.Controls.Add(ch);				

			
			Button bt=new Button();			
			bt.Location=new System.Drawing.Point(0,t);
			bt.Width =item.tabsheet.ClientRectangle.Width;			
			bt.Height=bt.Height*scale;						
			bt.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]changeprofile");
			bt.Click+=new EventHandler(btChangeProfile_Click);
			item.tabsheet.Controls.Add(bt);
			t+=bt.Height;	

			label=new Label();			
			item.tabsheet.Controls.Add(label);
			label.Left=2;
			label.Top=t;
			label.Text=ConfigParser.Instance.GetLangValue("[plug.profiles]newprofilename");
			label.Height=label.Height*scale;
			label.Width=item.tabsheet.ClientRectangle.Width;
			t+=label.Height;
			
			TextBox box=new TextBox();
			box.Height=box.Height*scale;
			box.Left=2;
			box.Top=t;
			box.Width=item.tabsheet.ClientRectangle.Width;
			box.Text ="";
			item.tabsheet.Controls.Add(box);
			controls.Add("profiles_newname",box);				
			t+=box.Height;

			bt=new Button();			
			bt.Location=new System.Drawing.Point(0,t);
			bt.Width =item.tabsheet.ClientRectangle.Width;			
			bt.Height=bt.Height*scale;						
			bt.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]saveasnew");
			bt.Click+=new EventHandler(btSaveProfile_Click);
			item.tabsheet.Controls.Add(bt);
			t+=bt.Height;	

			return null;
		}
		#endregion

		void SaveProfilesList()
		{
			string file=ConfigParser.Instance.settings_apppath + "profiles.txt";
			// The file is overwritten rather than appended, and it uses the same Unicode encoding
			// that ReadProfilesList expects.
			StreamWriter sw=new StreamWriter(file,false,Encoding.Unicode);
			try
			{
				foreach (string s in _profiles.Values)
					sw.WriteLine(s);
			}
			catch {}
			sw.Close();
		}

		void ReadProfilesList()
		{
			string file=ConfigParser.Instance.settings_apppath + "profiles.txt";
			// Until the first Stop writes the list, there may be none: no profiles yet.
			if (!File.Exists(file))
				return;
			StreamReader sr=new StreamReader(file,Encoding.Unicode);			
			// Cleared first so that repeated Start calls do not accumulate names; each line
			// becomes one profile.
			_profiles.Clear();
			string Line=sr.ReadLine();
			while (Line!=null)
			{
				_profiles.Add(Line,Line);
				Line=sr.ReadLine();
			}
			sr.Close();
		}

		void ChangeProfile(string pname)
		{
			// A name with no saved profile, such as one typed into the combo box, changes nothing.
			if (!File.Exists(ConfigParser.Instance.settings_apppath +pname+".config"))
				return;
			// Connections are dropped before the configuration they were opened with is replaced.
			foreach (mChatProtocolPlugin proto in Global.InstalledProtocols.Values)
				proto.SrvDisconnect(true);			
			// Writes the outgoing profile's settings and contacts to its own files before
			// mChat.config is overwritten.
			SaveCurrentProfile();			
			File.Delete(ConfigParser.Instance.settings_apppath +"mChat.config");
			File.Copy(ConfigParser.Instance.settings_apppath +pname+".config",
				ConfigParser.Instance.settings_apppath +"mChat.config");
			ConfigParser.Instance.Load();
			// Set after Load, because Load replaces values with those from the copied file.
			ConfigParser.Instance["profiles_current"]=pname;
			Global.Contacts.Load(ConfigParser.Instance.settings_apppath +pname+".cdb");
			mChatProtocolStatusMessage cpsm=new mChatProtocolStatusMessage();
			cpsm.status=mChatProtocolState.ONLINE;
			Global.NotifyQueue.onProtocolNotify(cpsm);
			// Each plugin, including this one, reloads its language file and is stopped and
			// started so it picks up the new config. For this plugin, Stop writes profiles.txt and
			// Start rereads it and rebuilds the menu.
			foreach (mChatPlugin  plugin in Global.Plugins._plugins.Values)
			{
				string langfile=ConfigParser.Instance.settings_apppath +"Plugins\\"+
					plugin.GetType().Assembly.GetName().Name+
					"."+ConfigParser.Instance.settings_languagefile;
				ConfigParser.Instance.LoadLangDataFile(langfile);
				plugin.Stop();
				plugin.Start();
			}
		}
		private void btChangeProfile_Click(object sender, EventArgs e)
		{
			ComboBox box=(ComboBox)controls["profiles_cb"];
			// Spaces become underscores, so "Work Phone" maps to Work_Phone.config and
			// Work_Phone.cdb.
			string pname=box.Text.Replace(" ","_");
			ChangeProfile(pname);
		}
		private void btSaveProfile_Click(object sender, EventArgs e)
		{
			ComboBox box=(ComboBox)controls["profiles_cb"];
			TextBox box2=(TextBox)controls["profiles_newname"];
			string pname=box.Text.Replace(" ","_");
			// A non-empty new-name box takes precedence over the combo box.
			if (box2.Text!=string.Empty)
				pname=box2.Text.Replace(" ","_");
			// Only for an unknown name: config plugins first copy their on-screen values into the
			// config, the profile gets its own History_<name> folder, and the name is registered
			// and persisted.
			if (_profiles[pname]==null)
			{
				for (int i=0;i<_tabcontrol.Count;i++)
				{
					object obj=_tabcontrol.GetItem(i).Tag;
					if (obj!=null)
						(obj as mChatConfigControlPlugin).ReadConfig();
				}
				ConfigParser.Instance.settings_HistoryPath="History_"+pname;
				Directory.CreateDirectory(ConfigParser.Instance.settings_apppath + ConfigParser.Instance.settings_HistoryPath);
				_profiles.Add(pname,pname);
				SaveProfilesList();
				RefreshMenu();
				box.Items.Add(pname);
				box.Text = pname;
			}
			// For both new and existing names, the current settings are then written into that
			// profile's files, replacing any earlier copy.
			ConfigParser.Instance["profiles_current"]= pname;
			SaveCurrentProfile();
			RefreshMenu();
		}

		/// <summary>
		/// Saves the config and contacts to &lt;name&gt;.cdb, then copies mChat.config to
		/// &lt;name&gt;.config. The delete comes first because File.Copy without overwrite throws
		/// when the target exists.
		/// </summary>
		private void SaveCurrentProfile()
		{
			string pname=ConfigParser.Instance["profiles_current"];
			ConfigParser.Instance.Save();
			Global.Contacts.Save(ConfigParser.Instance.settings_apppath + pname+".cdb", true);			
			File.Delete(ConfigParser.Instance.settings_apppath + pname+".config");			
			File.Copy(ConfigParser.Instance.settings_apppath +"mChat.config",
				ConfigParser.Instance.settings_apppath + pname+".config");			
		}
		private void MenuItem_Click(object sender, EventArgs e)
		{
			// Menu text holds the stored name, which already has underscores in place of spaces.
			string pname=(sender as GSMenuItem).Text;
			ChangeProfile(pname);			
		}		
	}
}
