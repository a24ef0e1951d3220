/*
 * Names six privacy modes; None, with default value zero, comes first.
 */
using System.Net.Sockets;
using System.Security.Cryptography;



namespace mChat.Plugins.icq
{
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
