using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalravik.Utils
{
    /// <summary>
    /// Reads an INI file: [section] lines, then key=value lines; ';' or '#' starts a comment.
    /// Names compare ignoring case, as Windows' profile functions do.
    /// </summary>
    public class IniUtils
    {
        public string FileName { get; set; }

        List<(string section, string key, string value)> Entries()
        {
            var entries = new List<(string, string, string)>();
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(FileName))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            return entries;
        }

        public string[] GetSectionNames() => Entries().Select(e => e.section).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        public string[] GetKeyNames(string section)
            => Entries().Where(e => e.section.Equals(section, StringComparison.OrdinalIgnoreCase)).Select(e => e.key).ToArray();

        /// <summary>
        /// The value of key in section, or def when there is none.
        /// </summary>
        public string GetString(string section, string key, string def)
            => Entries().Where(e => e.section.Equals(section, StringComparison.OrdinalIgnoreCase) && e.key.Equals(key, StringComparison.OrdinalIgnoreCase))
                .Select(e => e.value).DefaultIfEmpty(def).Last();
    }
}
