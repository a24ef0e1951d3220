/*
 * Holds the configuration keys for the chat plugin's settings, its display name, the protocol name
 * that marks history messages and a default font size. NewChatDialog passes the same key strings
 * as literals, so changing a value here must be matched there.
 */
namespace mChat.Plugins.Chat
{
    class Consts
    {

		/// <summary>
		/// Keys ending in "_color" are read through ConfigHelper.GetColor, which forces full alpha
		/// onto the stored integer, and the yes/no options through GetBool.
		/// </summary>
		public const string optFontSize = "newchat_font_size";
		public const string optUseSmiles = "newchat_use_smiles";
		public const string optConcatMess = "newchat_concat_mess";
		public const string optTextColor = "newchat_text_color";
		public const string optSelColor = "newchat_sel_color";
		public const string optSelMess = "newchat_sel_message";
		public const string optIncTextColor = "newchat_inc_text_color";
		public const string optIncBackColor = "newchat_inc_back_color";
		public const string optIncTimeColor = "newchat_inc_time_color";
		public const string optIncHistBackColor = "newchat_inc_hback_color";
		public const string optOutTextColor = "newchat_out_text_color";
		public const string optOutBackColor = "newchat_out_back_color";
		public const string optOutTimeColor = "newchat_out_time_color";
		public const string optOutHistBackColor = "newchat_out_hback_color";
		public const string optShowNick = "newchat_show_nick";
		public const string optInfoColor = "newchat_info_color";
		public const string optSysReqColor = "newchat_sys_req_color";
		public const string optUseDelim = "newchat_use_delim";
		public const string optDelimColor = "newchat_delim_color";

        /// <summary>
        /// Имя плагина, указываемое пользователю
        /// </summary>
        public const string PluginName = "New Chat";

		/// <summary>
		/// A message's protocol string is compared exactly with this value to decide whether it is
		/// a history entry.
		/// </summary>
		public const string histProtocol = "history";
		public const string defaultFontSize = "9";
    }
}
