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
            // The stored value is one packed ARGB integer. Alpha is forced to 255, as the presets
            // do: defaults such as 15138526 are bare RGB numbers (alpha 0), which the device
            // ignored and desktop GDI+ would paint as nothing.
            return Color.FromArgb(Convert.ToInt32(ConfigParser.Instance[name]) | (255<<24));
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
