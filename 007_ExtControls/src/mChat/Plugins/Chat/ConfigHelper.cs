using System;
using System.Drawing;
using mChat.Core;

namespace mChat.Plugins.Chat
{
    /// <summary>
    /// Reads typed values from ConfigParser.Instance; a missing or malformed value makes the
    /// Convert calls throw instead of falling back to a default.
    /// </summary>
    class ConfigHelper
    {
        /// <summary>
        /// Извлечение цвета из конфига
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static public Color GetColor(string name)
        {
            // The stored value is one packed ARGB integer, so alpha comes from the same number as
            // the colour channels.
            return Color.FromArgb(Convert.ToInt32(ConfigParser.Instance[name]));
        }

        /// <summary>
        /// Извлечение целого значения из конфига
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static public int GetInt(string name)
        {
            return Convert.ToInt32(ConfigParser.Instance[name]);
        }

        /// <summary>
        /// Извлечение булева значения из конфига
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static public bool GetBool(string name)
        {
            // Convert.ToBoolean on a string accepts only "True" or "False", ignoring case; "1" or
            // "0" throws.
            return Convert.ToBoolean(ConfigParser.Instance[name]);
        }
    }
}
