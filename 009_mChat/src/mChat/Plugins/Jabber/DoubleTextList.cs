/*
 * Holds two string values, each starting empty rather than null.
 */
namespace mChat.Plugins.Jabber
{
    using System.Security.Cryptography;

    public class DoubleTextList
    {
        public string text1 = string.Empty;
        public string text2 = string.Empty;
    }
}
