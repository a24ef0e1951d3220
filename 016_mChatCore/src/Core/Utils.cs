using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace mChat.Core
{
	public static class Utils
	{
		/// <summary>A colour written as "R,G,B", for example "222,222,222".</summary>
		public static Color ColorFromString(string s)
		{
			string[] p = s.Split(',');
			return Color.FromArgb(Convert.ToInt32(p[0].Trim()), Convert.ToInt32(p[1].Trim()), Convert.ToInt32(p[2].Trim()));
		}
	}

	public static class Sound
	{
		/// <summary>
		/// Plays a .wav file; where it cannot be played (no file, no sound device) that is logged.
		/// </summary>
		public static void Play(string path)
		{
			try
			{
				using (SoundPlayer sp = new SoundPlayer(path))
				{
					sp.Load();
					sp.Play();
				}
				ConfigParser.Instance.Log("sound " + path);
			}
			catch (Exception e)
			{
				ConfigParser.Instance.Log("sound " + path + " not played: " + e.Message);
			}
		}
	}

	/// <summary>
	/// An animation: FramesCount frames of Width x Height side by side in smiley, each shown for
	/// FramesTiming[n] ticks, the whole run repeated MaxWorkCycles times.
	/// </summary>
	public class fenlerenAnimatedSmile
	{
		public Bitmap smiley;
		public int FramesCount = 1;
		public int MaxWorkCycles = 1;
		public int Width, Height;
		public List<int> FramesTiming = new List<int>();
	}

	/// <summary>A menu item that carries a code: a screen index, a status or a mode.</summary>
	public class GSMenuItem : MenuItem
	{
		public int Code;
		public mChatProtocolStatus SCode;
	}

	public class gsToolBarButton : ToolBarButton
	{
		public mChatToolBarButtonType ButtonType;
		public string SectionName;
		public string FunctionName;
	}
}
