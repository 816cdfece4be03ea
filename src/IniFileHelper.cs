/*
 * Reads INI data by scanning lines: both public methods reread the whole file on every call with
 * File.ReadAllLines and use GetSectionName to spot headers. Section and key names compare
 * case-insensitively, and names and values are trimmed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TORRANIA
{
    /// <summary>
    /// INI文件读取
    /// </summary>
    internal static class IniFileHelper
    {
        /// <summary>
        /// 读取所有节名，按文件中的顺序；文件不存在时抛出异常
        /// </summary>
        public static string[] IniGetAllSectionNames(string iniFile)
        {
            List<string> sections = new List<string>();
            foreach (string line in File.ReadAllLines(iniFile))
            {
                string section = GetSectionName(line);
                if (section != null)
                {
                    // A header repeated in the file is added each time it appears.
                    sections.Add(section);
                }
            }
            return sections.ToArray();
        }

        /// <summary>
        /// 读取节中键的值，节或键不存在时返回默认值
        /// </summary>
        public static string IniGetStringValue(string iniFile, string section, string key, string defaultValue)
        {
            string currentSection = null;
            foreach (string line in File.ReadAllLines(iniFile))
            {
                string name = GetSectionName(line);
                if (name != null)
                {
                    currentSection = name;
                    continue;
                }
                int index = line.IndexOf('=');
                // index > 0 skips lines without '=' or with an empty key; lines before any header
                // sit under a null section.
                if (index > 0 &&
                    string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match wins and the value is everything after the first '=',
                    // trimmed: "ChannelSum = 48 " gives "48", and "a=b=c" gives "b=c".
                    return line.Substring(index + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 形如[节名]的行返回节名，否则返回null
        /// </summary>
        private static string GetSectionName(string line)
        {
            string text = line.Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                // "[ 48CH ]" yields "48CH".
                return text.Substring(1, text.Length - 2).Trim();
            }
            return null;
        }
    }
}
