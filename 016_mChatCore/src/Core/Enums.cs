namespace mChat.Core
{
	/// <summary>
	/// Status of a contact or of the client on a protocol. One name per value, because callers
	/// compare status.ToString() (for example with "Offline"). The value is also the offset of
	/// the status icon from the protocol's base index in treecontrol16.png.
	/// </summary>
	public enum mChatProtocolStatus
	{
		Offline = 0,
		Online = 1,
		Away = 2,
		NotAvailable = 3,
		Occupied = 4,
		DoNotDisturb = 5,
		FreeForChat = 6,
		Invisible = 7,
		AWAY_EAT = 8,
		AWAY_EVIL = 9,
		AWAY_DEPRES = 10,
		AWAY_HOME = 11,
		AWAY_WORK = 12,
		UNKNOWN = 13
	}

	/// <summary>
	/// Kind of a protocol notification (mChatProtocolStatusMessage.status).
	/// </summary>
	public enum mChatProtocolState
	{
		Info = 0, Message = Info,
		CLReload = 1, RosterReceived = CLReload, ONLINE = CLReload,
		ChangeStatus = 2, StatusChanged = ChangeStatus, OnlineStatus = ChangeStatus, Notify = ChangeStatus,
		PacketTick = 3,
		LoginComplete = 4,
		DISCONNECTED = 5
	}

	/// <summary>
	/// Kind of a message. A plain chat message keeps the default value.
	/// </summary>
	public enum mChatMessageType
	{
		MESSAGE = 0,
		stdMessage = 1,
		Info = 2, info = Info, INFO = Info,
		Notification = 3,
		statusChanged = 4,
		Auth = 5, authorization = Auth, AUTH_REQUEST = Auth,
		XStatusText = 6,
		Event = 7
	}

	/// <summary>
	/// Direction of a message. Incoming is the default, as protocols leave it unset.
	/// </summary>
	public enum mChatMessageDirection
	{
		In = 0, IN = In, INCOMING = In, IncomingMessage = In, mDirectionIncoming = In,
		SendMessage = 1, Outgoing = SendMessage,
		OutgoingEcho = 2, Out = OutgoingEcho
	}

	public enum mChatMessageNotificationType
	{
		Standart = 0,
		NoNotification = 1,
		Silent = 2,
		SilentUpdate = 3,
		Balloon = 4
	}

	public enum mChatNetworkStatus
	{
		NetworkError = 0, Error = NetworkError, ERROR = NetworkError,
		WrongIPPortCombination = 1,
		ProtocolError = 2,
		ServerError = 3
	}

	/// <summary>
	/// Kind of a toolbar button. The protocol's main button, where tool plugins hang their menus,
	/// is spelled four ways.
	/// </summary>
	public enum mChatToolBarButtonType
	{
		Contact = 0,
		DropDownButton = 1, MenuButton = DropDownButton, ProtocolMainMenu = DropDownButton, mChatButtonTypeMenu = DropDownButton,
		SplitButton = 2
	}

	public enum fenlerenChatDialogScrollDirection
	{
		Up,
		Down
	}
}
