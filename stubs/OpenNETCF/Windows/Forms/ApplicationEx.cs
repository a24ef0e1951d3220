// Stand-in for OpenNETCF.Windows.Forms.ApplicationEx (OpenNETCF Smart Device Framework): message
// filters, handed on to System.Windows.Forms.Application.AddMessageFilter through an adapter.
using System;
using System.Collections.Generic;

namespace OpenNETCF.Windows.Forms
{
	public static class ApplicationEx
	{
		/// <summary>
		/// Adapters of the filters that are in force, so that RemoveMessageFilter finds them again.
		/// </summary>
		private static Dictionary<IMessageFilter, FilterAdapter> adapters =
			new Dictionary<IMessageFilter, FilterAdapter>();

		/// <summary>
		/// Windows Forms runs message filters for the thread that added them, so call this on the
		/// thread that runs the message loop.
		/// </summary>
		public static void AddMessageFilter(IMessageFilter filter)
		{
			FilterAdapter adapter;
			lock(adapters)
			{
				if(filter == null || adapters.ContainsKey(filter))
				{
					return;
				}
				adapter = new FilterAdapter(filter);
				adapters.Add(filter, adapter);
			}
			System.Windows.Forms.Application.AddMessageFilter(adapter);
		}

		/// <summary>
		/// May be called from any thread (also from a finalizer): the adapter stops handing on at
		/// once, and Windows Forms drops it when the call comes on the thread that added it.
		/// </summary>
		public static void RemoveMessageFilter(IMessageFilter filter)
		{
			FilterAdapter adapter;
			lock(adapters)
			{
				if(filter == null || !adapters.TryGetValue(filter, out adapter))
				{
					return;
				}
				adapters.Remove(filter);
			}
			adapter.removed = true;
			System.Windows.Forms.Application.RemoveMessageFilter(adapter);
		}

		/// <summary>
		/// Shows the Windows Forms message to the OpenNETCF filter.
		/// </summary>
		private class FilterAdapter : System.Windows.Forms.IMessageFilter
		{
			private IMessageFilter filter;
			internal volatile bool removed;

			internal FilterAdapter(IMessageFilter filter)
			{
				this.filter = filter;
			}

			public bool PreFilterMessage(ref System.Windows.Forms.Message m)
			{
				if(removed)
				{
					return false;
				}

				Message msg = new Message(m.HWnd, m.Msg);
				return filter.PreFilterMessage(ref msg);
			}
		}
	}
}
