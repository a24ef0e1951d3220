/*
 * Mutable record of one resource's status, priority, client details and group-chat data; its
 * string fields start empty rather than null.
 */
namespace mChat.Plugins.Jabber
{
    public class ResourceList
    {
        public mChat.Core.mChatProtocolStatus Status_mChat;
        public bool GroupChat = false;
        public string Status = string.Empty;
        public string ExtStatus = string.Empty;
        /// <summary>
        /// Priority is stored as text, not as a parsed number.
        /// </summary>
        public string Priority = string.Empty;
        public string ClientName = string.Empty;
        public string ClientVer = string.Empty;
        public string ClientOS = string.Empty;
        public string RealJID4muc = string.Empty;
        public string Affiliation = string.Empty;
        public string Role = string.Empty;
    }
}
