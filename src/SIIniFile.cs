/*
 * Reads and writes key=value settings in a sectioned ini file by loading every line into a list,
 * so each write rewrites the whole file. FindKey is shared by both: it tracks the current
 * [section] header, matching section names exactly and keys trimmed and case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AliV2CR
{
    /// <summary>
    /// ini文件读写
    /// </summary>
    public static class SIIniFile
    {
        /// <summary>
        /// 读取[section]下key的值，没有时返回空串
        /// </summary>
        public static string GetLocalSysParam(string section, string key, string file)
        {
            List<string> lines = ReadLines(file);
            int i = FindKey(lines, section, key);
            // The value is everything after the first '=', trimmed, so "WindowMax = 1" gives "1";
            // a missing file reads as an empty list.
            return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// 写入key=value到[section]下，文件、节不存在时创建，key已存在时替换
        /// </summary>
        public static void SetLocalSysParam(string section, string key, string value, string file)
        {
            List<string> lines = ReadLines(file);
            int i = FindKey(lines, section, key);
            if (i >= 0)
            {
                lines[i] = key + "=" + value;
            }
            else
            {
                int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                // A new key goes right after its section header, ahead of the keys already there;
                // a new section is appended at the end of the file.
                lines.Insert(start + 1, key + "=" + value);
            }
            File.WriteAllLines(file, lines);
        }

        private static List<string> ReadLines(string file)
        {
            return File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
        }

        /// <summary>
        /// 返回[section]下key所在行号，找不到时返回-1
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                // Any line starting with '[' ends the previous section, even a malformed header.
                if (line.StartsWith("["))
                {
                    inSection = line == "[" + section + "]";
                }
                else if (inSection && line.Contains("=")
                    && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
