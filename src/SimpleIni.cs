using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace InstallUpgradeHelper
{
    /// <summary>
    /// Reads and writes single values of an ini file in managed code. Section and key names are
    /// compared without regard to case, as Windows' profile functions do.
    /// </summary>
    public static class SimpleIni
    {
        // Latin-1 maps each byte to one character, so every other line is written back byte for
        // byte, whatever the file's encoding.
        private static readonly Encoding FileEncoding = Encoding.GetEncoding(28591);

        public static bool IniHasValue(string section, string key, string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }

            int keyLine, sectionEnd;
            FindKey(File.ReadAllLines(file, FileEncoding), section, key, out keyLine, out sectionEnd);
            return keyLine >= 0;
        }

        /// <summary>
        /// Replaces the key's line, else adds it at the end of the section, else appends the
        /// section and the line to the file, which is created when missing.
        /// </summary>
        public static void IniWriteValue(string section, string key, string value, string file)
        {
            var lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file, FileEncoding)) : new List<string>();
            var entry = key + "=" + value;

            int keyLine, sectionEnd;
            FindKey(lines, section, key, out keyLine, out sectionEnd);
            if (keyLine >= 0)
            {
                lines[keyLine] = entry;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, entry);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }

            File.WriteAllLines(file, lines, FileEncoding);
        }

        /// <summary>
        /// keyLine is the index of the key's line in the section, else -1; sectionEnd is the index
        /// after the section's last non-blank line, else -1 when the section is missing.
        /// </summary>
        private static void FindKey(IList<string> lines, string section, string key, out int keyLine, out int sectionEnd)
        {
            keyLine = -1;
            sectionEnd = -1;
            var inSection = false;

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.Contains("]"))
                {
                    inSection = NamesMatch(line.Substring(1, line.IndexOf(']') - 1), section);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                }
                else if (inSection && line.Length > 0)
                {
                    sectionEnd = i + 1;
                    var equals = line.IndexOf('=');
                    if (keyLine < 0 && equals >= 0 && NamesMatch(line.Substring(0, equals), key))
                    {
                        keyLine = i;
                    }
                }
            }
        }

        private static bool NamesMatch(string name, string wanted)
        {
            return string.Equals(name.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
