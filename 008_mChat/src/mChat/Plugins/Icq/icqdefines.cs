namespace mChat.Plugins.Icq
{
	/// <summary>
	/// Members carry explicit numbers with gaps; a new member needs an unused number rather than a
	/// renumbering.
	/// </summary>
	public enum icqMessageTypes
	{
		MTYPE_PLAIN=0x01,
		MTYPE_CHAT=0x02,
		MTYPE_FILEREQ=0x03,
		MTYPE_URL=0x04,
		MTYPE_AUTHREQ=0x06,
		MTYPE_AUTHDENY=0x07,
		MTYPE_AUTHOK=0x08,
		MTYPE_SERVER=0x09,
		MTYPE_ADDED=0x0c,
		MTYPE_WWP=0x0d,
		MTYPE_EEXPRESS=0x0e,
		MTYPE_CONTACTS=0x13,
		MTYPE_PLUGIN=0x1a,
		/// <summary>
		/// The five auto types occupy the contiguous range 0xe8 to 0xec.
		/// </summary>
		MTYPE_AUTOAWAY=0xe8,
		MTYPE_AUTOBUSY=0xe9,
		MTYPE_AUTONA=0xea,
		MTYPE_AUTODND=0xeb,
		MTYPE_AUTOFFC=0xec
	}

	public enum icqPrivacyStatus 
	{
		None = 0,
		AllowAllSeeYou = 1,
		DenyAllSeeYou = 2,

		AllowPermitListSeeYou = 3,			// Only users in Visible List may see you
		DenyUsersInBlockList  = 4,			// Blocks users on the invisible list from seeing user online

		AllowOnlyBuddyList    = 5			// user may see contact only if on user's contact list
	};

	/// <summary>
	/// Only 0 means success; every other member is a distinct failure code.
	/// </summary>
	public enum icqSSIAckResult 
	{
		Success = 0,
		ItemNotFound = 2,
		ItemExist = 3,
		ErrorAdding = 10,
		LimitExceed = 12,
		Add_ICQ_To_AIM = 13,
		AuthRequired = 14
	};

	/// <summary>
	/// None is 0xFFFF, outside the range of the other members, and marks the absence of an item.
	/// </summary>
	public enum icqSSIType
	{
		// Buddy and WLM user
		Buddy = 0x0000,
		// Group
		Group = 0x0001,
		// Visible List
		VisibleListPermit = 0x0002,		
		// Invisible List
		InvisibleListDeny = 0x0003,		
		// Permit/Deny settings
		PermitDenySettings = 0x0004,	
		// Presence info
		PresenseInfo = 0x0005,
		// Unknown
		Unknown	= 0x0009,				
		// Ignore list record
		IgnoreListRecord = 0x000E,
		// Last update date (buddy)
		LastUpdateDate = 0x000F,
		// NonICQContact
		NonICQContact = 0x0010,
		// Roster import time
		ItemContainRosterImportTime = 0x0013,
		// Avatar
		Avatar = 0x0014,

		// no item
		None   = 0xFFFF
	}

	public enum icqSSI_Actions 
	{
		Remove = 0,
		Add = 1,
		Update = 2,
		AddGroup = 3,
		AddItem = 4
	}

	/// <summary>
	/// Values run from 0 to 37 without gaps, so each number in that range maps to one member, with
	/// 0 as None.
	/// </summary>
	public enum icqXStatus
	{
		// 0
		None = 0,
		// 1
		Angry = 1,
		// 2
		Duck = 2,
		// 3
		Tired = 3,
		// 4
		Party = 4,
		// 5
		Beer = 5,
		// 6
		Thinking = 6,
		// 7
		Eating = 7,
		// 8
		TV = 8,
		// 9
		Friends = 9,
		// 10
		Coffee = 10,
		// 11
		Music = 11,
		// 12
		Business = 12,
		// 13
		Camera = 13,
		// 14
		Funny = 14,
		// 15
		Phone = 15,
		// 16
		Games = 16,
		// 17
		College = 17,
		// 18
		Shopping = 18,
		// 19
		Sick = 19,
		// 20
		Sleeping = 20,
		// 21
		Surfing = 21,
		// 22
		Internet = 22,
		// 23
		Engineering = 23,
		// 24
		Typing = 24,
		// 25
		Barbecue = 25,
		// 26
		PPC = 26,
		// 27
		Mobile = 27,
		// 28
		Man = 28,
		// 29
		WC = 29,
		// 30
		Smoking = 30,
		// 31
		Sex = 31,
		// 32
		Quest = 32,
		// 33
		Geometry = 33,
		// 34
		Love = 34,
		// 35
		Reading = 35,
		// 36
		Google = 36,
		// 37
		RuLove = 37
	}
}
