using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
			foreach (string f in Directory.GetFiles(Out + "Plugins"))
			{
				string name = Path.GetFileName(f);
				if (!name.StartsWith("mChat.Plugins.") || Array.Exists(plugins, p => name.StartsWith("mChat.Plugins." + p + ".dll")))
					File.Copy(f, Dir + "Plugins/" + name);
			}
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

namespace mChat.Tests
{
	/// <summary>Drives the window as a user does: menus, keys, message boxes.</summary>
	public static class Ui
	{
		static readonly System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;

		/// <summary>The item under parent with this text, its submenu opened first.</summary>
		public static MenuItem Item(Menu parent, string text)
		{
			if (parent is MenuItem)
				typeof(MenuItem).GetMethod("OnPopup", Any).Invoke(parent, new object[] { EventArgs.Empty });
			foreach (MenuItem mi in parent.MenuItems)
				if (mi.Text == text)
					return mi;
			return null;
		}

		/// <summary>Follows a path of item texts from the form's menu and clicks the last one.</summary>
		public static void Click(Form form, params string[] path)
		{
			Menu m = form.Menu;
			foreach (string text in path)
			{
				m = Item(m, text);
				Assert.True(m != null, "no menu item " + text);
			}
			((MenuItem)m).PerformClick();
			Application.DoEvents();
		}

		public static void Key(Control c, Keys key)
		{
			typeof(Control).GetMethod("OnKeyDown", Any).Invoke(c, new object[] { new KeyEventArgs(key) });
			Application.DoEvents();
		}

		/// <summary>Pumps the window (protocol events reach it through Invoke) until cond holds.</summary>
		public static void Until(Func<bool> cond, int ms = 8000, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!cond() && sw.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			Assert.True(cond(), "timed out at line " + line);
		}

		public static void Wait(int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		static readonly System.Collections.Generic.HashSet<Form> answered = new System.Collections.Generic.HashSet<Form>();

		/// <summary>
		/// Runs action, then pumps the window up to ms more until a message box shows; the first
		/// box is answered with answer on the thread that shows it (a protocol shows some from its
		/// connection's thread). Returns the box's text, or null when none was shown.
		/// </summary>
		public static string Answer(DialogResult answer, Action action, int ms = 0)
		{
			string text = null;
			Timer t = new Timer();
			t.Interval = 50;
			t.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
				{
					System.Reflection.FieldInfo fi = f.GetType().GetField("msgbox_text", Any);
					if (fi != null && text == null && answered.Add(f))
					{
						text = (string)fi.GetValue(f);
						f.BeginInvoke(new MethodInvoker(() => f.DialogResult = answer));
					}
				}
			};
			t.Start();
			action();
			Stopwatch sw = Stopwatch.StartNew();
			while (text == null && sw.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			t.Stop();
			t.Dispose();
			return text;
		}
	}
}
