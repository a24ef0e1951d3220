// Stand-in for OpenNETCF.Windows.Forms.Message (OpenNETCF Smart Device Framework): the window
// message handed to an OpenNETCF message filter, made from a System.Windows.Forms.Message.
using System;

namespace OpenNETCF.Windows.Forms
{
	public struct Message
	{
		private IntPtr hwnd;
		private int msg;

		internal Message(IntPtr hwnd, int msg)
		{
			this.hwnd	= hwnd;
			this.msg	= msg;
		}

		/// <summary>
		/// Handle of the window the message is for.
		/// </summary>
		public IntPtr HWnd
		{
			get { return hwnd; }
		}

		/// <summary>
		/// Message number, for example 515 (WM_LBUTTONDBLCLK).
		/// </summary>
		public int Msg
		{
			get { return msg; }
		}
	}
}
