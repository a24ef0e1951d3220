using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using mChat.Core;
using mChat.Interface;

namespace mChat
{
	/// <summary>
	/// The start: loads the configuration and language, runs the Smartphone (MSP) main window,
	/// and saves the configuration once it has closed.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string app = AppDomain.CurrentDomain.BaseDirectory;
			if (!app.EndsWith(Path.DirectorySeparatorChar.ToString()))
				app += Path.DirectorySeparatorChar;
			// The window loads its assemblies and files by paths relative to the app folder.
			Environment.CurrentDirectory = app;
			ConfigParser cfg = ConfigParser.Instance;
			cfg.settings_apppath = app;
			cfg.Load();
			cfg.LoadLangDataFile(app + cfg.settings_languagefile);
			Global.RunningDevice = "MSP";
			if (File.Exists(app + "smileys.png"))
				cfg.smileys = new Bitmap(app + "smileys.png");
			Application.EnableVisualStyles();
			gsForm form = new gsForm();
			Global.MainForm = form;
			Application.Run(form);
			cfg.Save();
		}
	}
}
