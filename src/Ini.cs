/*
 * Reads and writes key=value lines in the file at the static path File, which must be set before
 * the first call. Every Get and Set rereads the whole file, keys match case-insensitively after
 * trimming, and a missing or unreadable file counts as empty. Set rewrites the file and keeps
 * comments and other lines in their places.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SydaTia
{
    /// <summary>极简 INI 读写（只处理 key=value，保留其它行与注释）</summary>
    internal static class Ini
    {
        public static string File;

        private static string[] Read()
        {
            try { return System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File, Encoding.UTF8) : new string[0]; }
            catch { return new string[0]; }
        }

        public static string Get(string key, string def)
        {
            foreach (string raw in Read())
            {
                string line = raw == null ? "" : raw.Trim();
                // Blank lines and lines starting with '#' or ';' are skipped.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                int i = line.IndexOf('=');
                // A line with no '=' or one starting with '=' has no key and is skipped.
                if (i <= 0) continue;
                if (string.Equals(line.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(i + 1).Trim();
            }
            return def;
        }

        public static void Set(string key, string val)
        {
            List<string> lines = new List<string>();
            bool replaced = false;
            foreach (string raw in Read())
            {
                string line = raw == null ? "" : raw;
                string t = line.Trim();
                int i = t.IndexOf('=');
                if (i > 0 && string.Equals(t.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match is replaced in place, written with the key as passed; later
                    // duplicates of the key are dropped.
                    if (!replaced) { lines.Add(key + "=" + val); replaced = true; }
                    continue;
                }
                lines.Add(line);
            }
            if (!replaced) lines.Add(key + "=" + val);
            // Written as UTF-8 without a BOM; a failed write is ignored and the file stays as it
            // was.
            try { System.IO.File.WriteAllLines(File, lines.ToArray(), new UTF8Encoding(false)); } catch { }
        }
    }
}
