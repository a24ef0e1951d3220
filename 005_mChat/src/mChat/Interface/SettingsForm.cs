/*
 * Helpers that create menu items: CreateMenuItem and CreateGSMenuItem look up the item text by
 * language key through ConfigParser and attach the click handler only when it is not null.
 * CreateMenuTab returns a "-" separator. ProtocolMenu holds a protocol plugin together with its
 * name, status and menu item.
 */
using System;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Core;

namespace mChat.Interface
{
	internal class ProtocolMenu
	{
		public ProtocolStatus status;
		#region Variables

		public string name;
		public mChatProtocolPlugin protocol;
		public MenuItem miName;

		#endregion
	}
	internal static class Utils
	{
		#region Functions

		public static MenuItem CreateMenuItem(string text, EventHandler on_click)
		{
			MenuItem mi = new MenuItem();
			mi.Text = ConfigParser.Instance.GetLangValue(text);

			if (on_click != null)
			{
				mi.Click += on_click;
			}

			return mi;
		}

		public static MenuItem CreateMenuTab()
		{
			MenuItem mi = new MenuItem();
			mi.Text = "-";

			return mi;
		}

		public static GSMenuItem CreateGSMenuItem(int tag, string text, EventHandler on_click)
		{
			GSMenuItem mi = new GSMenuItem();
			mi.Text = ConfigParser.Instance.GetLangValue(text);
			// The integer tag lets a shared click handler tell the items apart.
			mi.Tag = tag;

			if (on_click != null)
			{
				mi.Click += on_click;
			}

			return mi;
		}

		#endregion
	}
}
