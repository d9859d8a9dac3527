/*
 * Stateless helpers for building form posts and reading pages: URL encoding, hex MD5, numeric
 * entities, a Cookie header string, a form field's value taken from HTML, and a readable file
 * size.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ralrovan
{
    public static class Tools
    {
        public static string UrlEncode(string text)
        {
            return HttpUtility.UrlEncode(text);
        }

        /// <summary>Lower-case hex MD5, as vBulletin's login form sends it.</summary>
        public static string MD5(string text)
        {
            // Hashes the UTF-8 bytes; "x2" gives two lower-case hex digits per byte, 32 characters
            // in all.
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>Characters above 127 as &amp;#N;</summary>
        public static string StrToEnt(string text)
        {
            StringBuilder result = new StringBuilder();
            // Works per UTF-16 unit: "ą" becomes "&#261;", and a character beyond U+FFFF becomes
            // two entities, one per surrogate.
            foreach (char c in text)
                result.Append(c > 127 ? "&#" + (int)c + ";" : c.ToString());
            return result.ToString();
        }

        public static string GetCookieStringFromCollection(CookieCollection cookies)
        {
            StringBuilder result = new StringBuilder();
            // Gives "a=1; b=2", the form of a Cookie request header.
            foreach (Cookie cookie in cookies)
                result.Append((result.Length > 0 ? "; " : "") + cookie.Name + "=" + cookie.Value);
            return result.ToString();
        }

        /// <summary>The value of the form field name.</summary>
        public static string GetHTMLVar(string html, string name)
        {
            // Finds the first input tag whose name is exactly name, quoted or bare; the lookahead
            // keeps "user" from matching name="username".
            string input = Regex.Match(html, "<input[^>]*?name=\"?" + Regex.Escape(name) + "\"?(?=[\\s/>])[^>]*>", RegexOptions.IgnoreCase).Value;
            // The value ends at a quote, whitespace or '>', so value="a b" gives "a". When there
            // is no such tag or no value, the failed group gives "".
            return Regex.Match(input, "value=\"?([^\"\\s>]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public static string ReadableSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until below 1024 or at TB: 1536 gives "1.5 KB" and 1048576 gives "1
            // MB". Negative sizes stay in B, and the invariant culture always uses a point.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
