/*
 * Loads the INI file beside the program once, on the first lookup, into a dictionary keyed
 * "Section/Key". Every later lookup is answered from that cache, and a key that is not found
 * returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ralrovan
{
    /// <summary>
    /// The program's texts, read from the language file beside the exe (INI: [Section] Key=Value).
    /// </summary>
    public static class Lang
    {
        const string FileName = "Lang.ini";
        static Dictionary<string, string> values;

        public static string GetValue(string section, string key)
        {
            if (values == null)
            {
                Dictionary<string, string> read = new Dictionary<string, string>();
                string current = "";
                // A missing file makes File.ReadAllLines throw; values stays null, so the next
                // call tries again.
                foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName), Encoding.UTF8))
                {
                    string text = line.Trim();
                    // Lines that are neither headers nor contain '=' are skipped. Keys before any
                    // header get section "" (stored as "/Key"), a repeated key keeps its last
                    // value, and "a=b=c" gives key a with value "b=c".
                    if (text.StartsWith("[") && text.EndsWith("]"))
                        current = text.Substring(1, text.Length - 2);
                    else if (text.Contains("="))
                        read[current + "/" + text.Remove(text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1).Trim();
                }
                values = read;
            }
            string value;
            return values.TryGetValue(section + "/" + key, out value) ? value : key;
        }
    }
}
