using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace mChat.Core
{
	public static class Global
	{
		/// <summary>"MSP" (Smartphone) or "PPC" (Pocket PC): the kind of interface running.</summary>
		public static string RunningDevice = "";
		public static Form MainForm;
		/// <summary>The Pocket PC toolbar, held by the main form but not shown on MSP.</summary>
		public static ToolBar MainToolBar;
		public static mChatDialogs RegisteredDialogs = new mChatDialogs();
		public static mChatNotifyQueue NotifyQueue = new mChatNotifyQueue();
		public static mChatPlugins Plugins = new mChatPlugins();
		public static ContactList Contacts = new ContactList();
		/// <summary>Protocol ID → mChatProtocolPlugin.</summary>
		public static Hashtable InstalledProtocols = new Hashtable();
		/// <summary>"&lt;protocol ID&gt;&lt;0..31&gt;" → MenuItem of that protocol's menu.</summary>
		public static Hashtable ConnectMenu = new Hashtable();
		public static mChatImages Images = new mChatImages();

		/// <summary>
		/// Puts a tool plugin's menu into a protocol's menu of the MSP window, which has no
		/// toolbar: at the next free ConnectMenu key after the protocol's own items, behind a
		/// separator when those fill 14 keys, as on the Pocket PC toolbar's menu.
		/// </summary>
		public static void AddToConnectMenu(string protocol, MenuItem item)
		{
			int n = 0;
			while (ConnectMenu.ContainsKey(protocol + n)) n++;
			if (n == 14)
			{
				GSMenuItem separator = new GSMenuItem();
				separator.Text = "-";
				ConnectMenu.Add(protocol + n++, separator);
			}
			ConnectMenu.Add(protocol + n, item);
		}
	}

	/// <summary>
	/// The chat views, by name. CreateDialog falls back to "default" for a name not registered.
	/// </summary>
	public class mChatDialogs
	{
		private Hashtable dialogs = new Hashtable();

		public void Add(string name, mChatDialogInfo info)
		{
			dialogs.Add(name, info);
		}

		/// <summary>The views offered as view styles (hidden ones left out).</summary>
		public Hashtable Values
		{
			get
			{
				Hashtable h = new Hashtable();
				foreach (DictionaryEntry de in dialogs)
					if (!((mChatDialogInfo)de.Value).Hidden)
						h.Add(de.Key, de.Value);
				return h;
			}
		}

		public ImgsChatDialogControl CreateDialog(string name, ContactItem owner)
		{
			mChatDialogInfo info = (mChatDialogInfo)(dialogs[name] ?? dialogs["default"]);
			return info.DialogCreator(owner);
		}
	}

	/// <summary>
	/// Loads the plugins: each public class implementing mChatPlugin in Plugins/mChat.Plugins.*.dll,
	/// unless its file is named in settings_disabledplugins.
	/// </summary>
	public class mChatPlugins
	{
		/// <summary>Type name → plugin instance.</summary>
		public Hashtable _plugins = new Hashtable();
		private ArrayList order = new ArrayList();

		public void LoadPlugins()
		{
			ConfigParser cfg = ConfigParser.Instance;
			string dir = cfg.settings_apppath + "Plugins";
			if (!Directory.Exists(dir))
				return;
			string[] disabled = cfg.settings_disabledplugins.ToLower().Split(' ');
			string[] files = Directory.GetFiles(dir, "mChat.Plugins.*.dll");
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				if (Array.IndexOf(disabled, Path.GetFileName(file).ToLower()) >= 0)
					continue;
				try
				{
					foreach (Type t in Assembly.LoadFrom(file).GetExportedTypes())
					{
						if (!t.IsClass || t.IsAbstract || !typeof(mChatPlugin).IsAssignableFrom(t) || _plugins.ContainsKey(t.FullName))
							continue;
						_plugins.Add(t.FullName, Activator.CreateInstance(t));
						order.Add(t.FullName);
					}
					cfg.LoadLangDataFile(dir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file) + "." + cfg.settings_languagefile);
				}
				catch (Exception e)
				{
					cfg.ALog("plugin " + file + " not loaded: " + e.Message);
				}
			}
			foreach (string key in order.ToArray())
			{
				try
				{
					((mChatPlugin)_plugins[key]).Start();
				}
				catch (Exception e)
				{
					cfg.ALog("plugin " + key + " failed to start: " + e);
				}
			}
			Global.NotifyQueue.onAfterInitPlugins(null);
		}

		/// <summary>Stops the plugins in the reverse of their load order.</summary>
		public void StopPlugins()
		{
			for (int i = order.Count - 1; i >= 0; i--)
			{
				try
				{
					((mChatPlugin)_plugins[order[i]]).Stop();
				}
				catch (Exception e)
				{
					ConfigParser.Instance.ALog("plugin " + order[i] + " failed to stop: " + e.Message);
				}
			}
		}
	}

	/// <summary>
	/// Named images in one ImageList (status and toolbar icons of the plugins).
	/// </summary>
	public class mChatImages
	{
		private ImageList list = new ImageList();

		public ImageList ImageList
		{
			get { return list; }
		}

		/// <summary>The index of the image, or -1.</summary>
		public int this[string name]
		{
			get { return list.Images.IndexOfKey(name); }
		}

		public void AddIcon(Icon icon, string name)
		{
			list.Images.Add(name, icon);
		}

		public void AddImage(Bitmap image, string name)
		{
			list.Images.Add(name, image);
		}
	}
}
