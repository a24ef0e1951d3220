/*
 * Numeric codes for session, status, message and contact packet kinds.
 */
using System.Runtime.CompilerServices;

namespace mChat.Plugins.Icq
{
	public enum fenlerenPacketType
	{
		None = 0,
		OpenSession = 1,
		SessionError = 2,
		StartSession = 3,
		ChangeStatus = 5,
		ContactStatus = 6,
		NetworkError = 0x10,
		/// <summary>
		/// SendMessage and RecvMessage share the value 32, so they compare equal.
		/// </summary>
		SendMessage = 32,
		RecvMessage = 32,
		RequestInfo = 48,
		ContactList = 64,
		AddContact = 65
	}
}
