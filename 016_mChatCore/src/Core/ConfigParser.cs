using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using mChat.Controls.fenlerenView;

namespace mChat.Core
{
	/// <summary>
	/// The configuration (mChat.config in the app folder, one key=value per line) and the
	/// language strings (the *.lang file named by interface_langfile, same format). Values live
	/// in memory; Save writes them back.
	/// </summary>
	public class ConfigParser
	{
		public static readonly string ConfigFileName = "mChat.config";
		private static ConfigParser _instance;
		public static ConfigParser Instance
		{
			get
			{
				if (_instance == null)
					_instance = new ConfigParser();
				return _instance;
			}
		}

		private Hashtable values = Hashtable.Synchronized(new Hashtable());
		private Hashtable lang = Hashtable.Synchronized(new Hashtable());
		private object logLock = new object();

		/// <summary>The app folder, with a trailing separator.</summary>
		public string settings_apppath = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>The first line of smileys.config: pairs "text index", '_' for a space.</summary>
		public string settings_smileys = "";
		/// <summary>The smiley strip: square frames as wide as the image is high.</summary>
		public Bitmap smileys;

		/// <summary>
		/// null when the key is missing.
		/// </summary>
		public string this[string key]
		{
			get { return values[key] as string; }
			set { values[key] = value; }
		}

		public void Load()
		{
			values.Clear();
			ReadFile(settings_apppath + ConfigFileName, values);
		}

		public void Save()
		{
			lock (values.SyncRoot)
			{
				ArrayList keys = new ArrayList(values.Keys);
				keys.Sort(StringComparer.Ordinal);
				using (StreamWriter sw = new StreamWriter(settings_apppath + ConfigFileName, false, Encoding.UTF8))
					foreach (string key in keys)
						sw.WriteLine(key + "=" + Convert.ToString(values[key]).Replace("\r", "").Replace("\n", " "));
			}
		}

		/// <summary>
		/// Adds the strings of a language file to those loaded; a missing file is skipped.
		/// </summary>
		public void LoadLangDataFile(string path)
		{
			ReadFile(path, lang);
		}

		private static void ReadFile(string path, Hashtable table)
		{
			if (!File.Exists(path))
				return;
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				int eq = line.IndexOf('=');
				if (eq > 0 && !line.StartsWith("#"))
					table[line.Substring(0, eq)] = line.Substring(eq + 1).Replace("\\n", "\n");
			}
		}

		/// <summary>
		/// The language string for key, or the key itself when the language file lacks it.
		/// </summary>
		public string GetLangValue(string key)
		{
			if (key == null)
				return "";
			string s = lang[key] as string;
			return s ?? key;
		}

		/// <summary>
		/// The value of key; when it is missing, def is stored under key and returned.
		/// </summary>
		public string ReadConfigValue(string key, string def)
		{
			lock (values.SyncRoot)
			{
				string s = this[key];
				if (s != null)
					return s;
				this[key] = def;
				return def;
			}
		}

		public bool ReadBoolValue(string key, bool def)
		{
			bool b;
			return Boolean.TryParse(ReadConfigValue(key, def.ToString()), out b) ? b : def;
		}

		public int ReadIntValue(string key, int def)
		{
			int i;
			return Int32.TryParse(ReadConfigValue(key, def.ToString()), out i) ? i : def;
		}

		/// <summary>
		/// A colour written as "R,G,B" or as a colour name.
		/// </summary>
		public Color ReadColorValue(string key, Color def)
		{
			string s = ReadConfigValue(key, def.R + "," + def.G + "," + def.B);
			if (s.IndexOf(',') < 0)
			{
				Color c = Color.FromName(s.Trim());
				return c.IsKnownColor ? c : def;
			}
			try { return Utils.ColorFromString(s); }
			catch { return def; }
		}

		/// <summary>
		/// One row of the settings tree, in the form ConfigView reads:
		/// section|key|langKey|width|type|default.
		/// </summary>
		public string ConstructCItem(string section, string key, string langKey, int width, fenlerenViewControlTypes type, string def)
		{
			return section + "|" + key + "|" + langKey + "|" + width + "|" + (int)type + "|" + def;
		}

		public string GetAbsolutePath(string path)
		{
			if (path == null)
				path = "";
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			if (!Path.IsPathRooted(path))
				path = settings_apppath + path;
			if (path.Length > 0 && path[path.Length - 1] != Path.DirectorySeparatorChar)
				path += Path.DirectorySeparatorChar;
			return path;
		}

		public void Log(string s)
		{
			lock (logLock)
			{
				try { File.AppendAllText(GetAbsolutePath(settings_LogPath) + "mChat.log", DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine); }
				catch { }
			}
		}

		/// <summary>An error or alert: logged, and written to the console as well.</summary>
		public void ALog(string s)
		{
			Console.Error.WriteLine(s);
			Log("! " + s);
		}

		/// <summary>Called by a protocol once it has logged in: keeps what changed so far.</summary>
		public void PostProcess()
		{
			Save();
		}

		public string settings_contactsdb { get { return ReadConfigValue("settings_contactsdb", ""); } set { this["settings_contactsdb"] = value; } }
		public string settings_disabledplugins
		{
			get { return ReadConfigValue("settings_disabledplugins", "mChat.Plugins.ScreenOff.dll mChat.Plugins.KeepAlive.dll mChat.Plugins.OnlyCLMessages.dll mChat.Plugins.Vibrate.dll"); }
			set { this["settings_disabledplugins"] = value; }
		}
		public string settings_languagefile { get { return ReadConfigValue("interface_langfile", "english.lang"); } set { this["interface_langfile"] = value; } }
		public string settings_HistoryPath { get { return ReadConfigValue("settings_HistoryPath", "History"); } set { this["settings_HistoryPath"] = value; } }
		public string settings_LogPath { get { return ReadConfigValue("settings_LogPath", ""); } set { this["settings_LogPath"] = value; } }
		public int settings_codepage { get { return ReadIntValue("settings_codepage", 1251); } set { this["settings_codepage"] = value.ToString(); } }
		public int settings_max_contact_id { get { return ReadIntValue("settings_max_contact_id", 0); } set { this["settings_max_contact_id"] = value.ToString(); } }
		public int settings_GMTOffset { get { return ReadIntValue("settings_GMTOffset", (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours); } set { this["settings_GMTOffset"] = value.ToString(); } }
		public bool settings_vgamode { get { return ReadBoolValue("settings_vgamode", false); } set { this["settings_vgamode"] = value.ToString(); } }
		public bool settings_force_qvgamode { get { return ReadBoolValue("interface_force_qvgamode", false); } set { this["interface_force_qvgamode"] = value.ToString(); } }
		public bool settings_WriteDebugLog { get { return ReadBoolValue("settings_WriteDebugLog", false); } set { this["settings_WriteDebugLog"] = value.ToString(); } }
		public bool settings_enablecontactsorting { get { return ReadBoolValue("interface_enablecontactsorting", true); } set { this["interface_enablecontactsorting"] = value.ToString(); } }
		public bool settings_disablegroups { get { return ReadBoolValue("interface_disablegroups", false); } set { this["interface_disablegroups"] = value.ToString(); } }
	}
}
