// Stand-in for OpenNETCF.Win32.Win32Window (OpenNETCF Smart Device Framework): the native window of
// a control, handed on to System.Windows.Forms.Control.Handle.
using System;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
	public class Win32Window
	{
		private IntPtr handle;

		private Win32Window(IntPtr handle)
		{
			this.handle = handle;
		}

		/// <summary>
		/// The window of the control; asking for it creates the control's handle if it has none yet.
		/// </summary>
		public static Win32Window FromControl(Control control)
		{
			return new Win32Window(control.Handle);
		}

		public IntPtr Handle
		{
			get { return handle; }
		}
	}
}
