using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using mChat.Core;
using mChat.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mChat.Tests
{
	/// <summary>
	/// A fresh app folder (the shipped data files, chosen plugins) and a fresh core state, as
	/// mChat.exe's Main sets them up.
	/// </summary>
	public class TestApp : IDisposable
	{
		public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../out")) + Path.DirectorySeparatorChar;
		public readonly string Dir;
		public gsForm Form;

		public TestApp(params string[] plugins)
		{
			Dir = Path.Combine(Path.GetTempPath(), "mchat-test-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Dir + "Plugins");
			foreach (string f in Directory.GetFiles(Path.Combine(Out, "../017_mChat/app")))
				File.Copy(f, Dir + Path.GetFileName(f));
			foreach (string p in plugins)
				File.Copy(Out + "Plugins/mChat.Plugins." + p + ".dll", Dir + "Plugins/mChat.Plugins." + p + ".dll");
			Global.RegisteredDialogs = new mChatDialogs();
			Global.NotifyQueue = new mChatNotifyQueue();
			Global.Plugins = new mChatPlugins();
			Global.Contacts = new ContactList();
			Global.InstalledProtocols = new Hashtable();
			Global.ConnectMenu = new Hashtable();
			Global.Images = new mChatImages();
			ConfigParser cfg = ConfigParser.Instance;
			cfg.settings_apppath = Dir;
			cfg.Load();
			cfg.LoadLangDataFile(Dir + "english.lang");
			cfg.settings_smileys = "";
			cfg.smileys = new System.Drawing.Bitmap(Dir + "smileys.png");
			Global.RunningDevice = "MSP";
		}

		/// <summary>Makes and shows the main window, as Main does.</summary>
		public gsForm Start()
		{
			Form = new gsForm();
			Form.Show();
			Application.DoEvents();
			return Form;
		}

		public void Dispose()
		{
			if (Form != null && !Form.IsDisposed)
				Form.Dispose();
			Application.DoEvents();
			try { Directory.Delete(Dir, true); } catch { }
		}
	}
}
