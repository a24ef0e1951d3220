using System.Net.Sockets;
using System.Security.Cryptography;

using mChat.Common;
using mChat.Contacts;
using mChat.Messages;
using mChat.Session;
using mChat.I18N;


namespace mChat.Plugins.icq
{
	/// <summary>
	/// None is the default zero value, so an unset field reads as None rather than any real privacy
	/// choice.
	/// </summary>
	public enum icqPrivacyStatus
	{
		None,
		AllowAllSeeYou,
		DenyAllSeeYou,
		AllowPermitListSeeYou,
		DenyUsersInBlockList,
		AllowOnlyBuddyList,
	};
}
