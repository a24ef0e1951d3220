namespace mChat.Core
{
	public class mChatMessage
	{
		public ContactItem tomsg, frommsg;
		public string msgtext = "";
		public string msgtime = "";
		public string protocol = "";
		public mChatMessageType type;
		public mChatMessageDirection direction;
		public mChatContactInfo info;
		public mChatMessageNotificationType InterfaceNotification;
		/// <summary>Set by a filter of OnIncomingMessage to refuse the message (not shown).</summary>
		public bool ShowStatus;
		/// <summary>Set to keep a message from being sent, or to refuse an incoming one.</summary>
		public bool SendStatus;
		public bool DenyInterfaceShow, InterfaceShow, DenyWriteToHistory;
	}

	public class mChatContactInfo
	{
		public ContactItem ci;
		public string other = "", nickname = "", first = "", last = "", email = "", city = "", state = "",
			phone = "", fax = "", street = "", cellular = "", zip = "", ExtendedInfo = "", StatusText = "";
	}

	public class mChatProtocolStatusMessage
	{
		public mChatProtocolState status;
		public mChatProtocolStatus data;
		public string protocol;
		public string message;
		/// <summary>[0] packet counter, [1] keep-alive countdown, [2] disconnect code.</summary>
		public int[] idata = new int[3];
	}

	public class mChatNetworkErrorMessage
	{
		public mChatNetworkStatus status;
		public string protocol, ErrorString, message;
		public int ErrorCode;
		public bool FatalError;
	}

	/// <summary>A contact's open chat: the contact and its log view.</summary>
	public class mChatDialog
	{
		public ContactItem contact;
		public ImgsChatDialogControl messagelog;
	}

	public class mChatDialogInfo
	{
		public fenlerenDialogCreate DialogCreator;
		/// <summary>A hidden view is not offered as a view style in the settings.</summary>
		public bool Hidden;
	}
}
