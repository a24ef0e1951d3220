using mChat.Core;

namespace mChat.Resources
{
    public class ResourcesInfo : mChatModuleInfo
    {
        public ResourcesInfo()
            : base()
        {

        }

        /// <summary>
        /// Returns the same fixed string on every call; no instance state is read.
        /// </summary>
        public string GetModuleInfo()
        {
            return "PPC";
        }

        /// <summary>
        /// Always false, and read-only because there is no setter.
        /// </summary>
        public bool OverrideBackground
        {
            get
            {
                return false;
            }
        }
    }
}
