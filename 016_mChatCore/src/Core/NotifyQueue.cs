namespace mChat.Core
{
	/// <summary>
	/// The event hub between the window, the protocols and the plugins. Raisers may be called
	/// from any thread; handlers run on the caller's thread.
	/// </summary>
	public class mChatNotifyQueue
	{
		public event mChatEvent OnAfterInitPlugins, OnIncomingMessage, OnReceiveMessage, OnOutgoingMessage,
			OnContactChangeStatus, OnNetworkError, OnProtocolNotify, OnAddContact, OnCreateContactDialog,
			OnAfterCreateContactDialog, OnCloseContactDialog, OnReloadConfig;

		private static void Raise(mChatEvent e, object eventdata)
		{
			if (e != null)
				e(eventdata);
		}

		public void onAfterInitPlugins(object eventdata) { Raise(OnAfterInitPlugins, eventdata); }

		/// <summary>
		/// A message the user sends: it goes out to the protocols, and the window shows it,
		/// through OnOutgoingMessage.
		/// </summary>
		public void onSendingMessage(mChatMessage msg) { Raise(OnOutgoingMessage, msg); }

		/// <summary>
		/// A message a protocol received: the OnIncomingMessage filters may refuse it (ShowStatus),
		/// else it goes on to OnReceiveMessage.
		/// </summary>
		public void onIncomingMessage(object msg)
		{
			Raise(OnIncomingMessage, msg);
			mChatMessage m = msg as mChatMessage;
			if (m != null && m.ShowStatus)
				return;
			Raise(OnReceiveMessage, msg);
		}

		/// <summary>A message shown as it is, with no filter.</summary>
		public void onReceiveMessage(mChatMessage msg) { Raise(OnReceiveMessage, msg); }
		public void onContactChangeStatus(ContactItem ci) { Raise(OnContactChangeStatus, ci); }
		public void onNetworkError(mChatNetworkErrorMessage msg) { Raise(OnNetworkError, msg); }
		public void onProtocolNotify(mChatProtocolStatusMessage msg) { Raise(OnProtocolNotify, msg); }
		public void onAddContact(ContactItem ci) { Raise(OnAddContact, ci); }
		public void onCreateContactDialog(ContactItem ci) { Raise(OnCreateContactDialog, ci); }
		public void onAfterCreateContactDialog(ContactItem ci) { Raise(OnAfterCreateContactDialog, ci); }
		public void onCloseContactDialog(object eventdata) { Raise(OnCloseContactDialog, eventdata); }
		public void onReloadConfig(object eventdata) { Raise(OnReloadConfig, eventdata); }
	}
}
