/*
 * Saves the contact message tabs open at shutdown and reopens them on the next run. Stop writes
 * the FullID of each tab tagged with a ContactItem into the SAVEDIALOGS_UINS setting, separated by
 * semicolons. Start waits for the "interface" notification, then reads that setting back and opens
 * a tab for each contact it finds.
 */
using System;
using System.Text;
using mChat.Controls;
using mChat.Core;
using mChat.Interface;

namespace mChat.Plugins.SaveDialogs
{
	/// <summary>
	/// Plugin "Saves opened dialogs"
	/// </summary>
	public class SaveDialogsPlugin : mChatPlugin
	{
		#region Constructor

		public SaveDialogsPlugin() {}
		
		#endregion

		#region Function mChatPlugin change

		public void Start()
		{
			Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_onProtocolNotify);
		}

		public string Name()
		{
			return "Saves opened dialogs";
		}

		public void Stop()
		{
			gsForm f = Global.MainForm as gsForm;
			StringBuilder uins = new StringBuilder(50);
			for (int i = 0; i < f.tabControl.Count; i++)
			{
				fenlerenTabItem tabitem = f.tabControl.GetItem(i);
				if (tabitem.Tag != null && tabitem.Tag.GetType() == typeof(ContactItem))
				{
					ContactItem ci = tabitem.Tag as ContactItem;
					if (ci != null)
					{
						// The separator goes after every tab except the last index, so a
						// non-contact tab at the end leaves a trailing semicolon; the loader skips
						// those empty entries.
						uins.Append(ci.FullID + (i != f.tabControl.Count-1 ? ";" : string.Empty));
					}
				}
			}
			ConfigParser.Instance["SAVEDIALOGS_UINS"] = uins.ToString();
		}
		#endregion
		
		#region Function event

		// Call this plugins where interface form initialize
		private void Aht_onProtocolNotify(object eventdata)
		{
			if (eventdata == null)
				return;
			if ((string)eventdata != "interface")
				return;
			// A new delegate with the same target and method removes the existing subscription, so
			// tabs are restored only once.
			Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_onProtocolNotify);
			string s;
			s = ConfigParser.Instance["SAVEDIALOGS_UINS"];
			if (s == null)
				return;
			if (s.Length > 0)
			{
				gsForm f = Global.MainForm as gsForm;
				string[] ss = s.Split(';');
				for (int i = 0; i<ss.Length; i++)
				{
					if (ss[i].Length > 0)
					{
						// IDs with no matching contact are skipped.
						ContactItem item = Global.Contacts.Find(ss[i]);
						if (item != null)
						{
							f.OpenMsgTab(item, false);
						}
					}
				}
			}
		}

		#endregion

	}
}
