using System;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using OpenNETCF.Win32;

namespace mChat.Plugins.Jabber
{
	/// <summary>
	/// TreeView that raises OnDoubleClick through an application-wide message filter. It registers
	/// in the constructor and unregisters when disposed (or, never disposed, when finalized).
	/// </summary>
	public class fenlerenTreeView:TreeView,OpenNETCF.Windows.Forms.IMessageFilter
	{
		IntPtr Handle;
		public event System.EventHandler OnDoubleClick;
		public fenlerenTreeView()
		{
			ApplicationEx.AddMessageFilter(this);
			OpenNETCF.Win32.Win32Window wnd=OpenNETCF.Win32.Win32Window.FromControl(this);
			// The handle is read once, at construction. Messages are matched only against that
			// handle.
			Handle=wnd.Handle;
		}
		~fenlerenTreeView()
		{
			ApplicationEx.RemoveMessageFilter( this );
		}
		protected override void Dispose(bool disposing)
		{
			// The filter list holds the tree, so the finalizer alone would never run.
			if (disposing)
				ApplicationEx.RemoveMessageFilter( this );
			base.Dispose(disposing);
		}
		public bool PreFilterMessage(ref OpenNETCF.Windows.Forms.Message m) 
		{
			// Returning true consumes the message, so the base tree does not see it while a
			// handler is attached.
			if ((Handle==m.HWnd)&&(m.Msg==515)&&(OnDoubleClick!=null))
			{
				OnDoubleClick(this,EventArgs.Empty);
				return true;
			}
			return false;
		}
	}
}
