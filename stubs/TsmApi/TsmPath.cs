// Part of the stand-in for the storage manager's client API: names and patterns of stored objects, and their folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Tallatix.TsmApi.Net
{
    internal static class TsmPath
    {
        private const string Reserved = "\\/:*?\"<>|%";

        /// <summary>
        /// The directory names in a high-level name; either separator counts.
        /// </summary>
        public static List<string> Segments(string hl)
        {
            return (hl ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// One form for a high-level name: a backslash before and after each directory name, "\" for the root.
        /// </summary>
        public static string Canonical(IEnumerable<string> segments)
        {
            var joined = string.Join("\\", segments);
            return joined.Length == 0 ? "\\" : "\\" + joined + "\\";
        }

        /// <summary>
        /// Matches a name against a pattern where * stands for any text and ? for one character, ignoring case.
        /// </summary>
        public static bool Matches(string pattern, string name)
        {
            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(name ?? string.Empty, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// A high-level pattern in the canonical form; one that ends in * also takes the directories below.
        /// </summary>
        public static string CanonicalPattern(string hl)
        {
            if (hl == null)
                return "\\*";
            var pattern = Regex.Replace("\\" + hl.Replace('/', '\\'), "\\\\+", "\\");
            return pattern.EndsWith("\\") || pattern.EndsWith("*") ? pattern : pattern + "\\";
        }

        /// <summary>
        /// A name as a folder or file name: reserved characters become %XX, and "." or ".." keep their dots as %2E.
        /// </summary>
        public static string Escape(string name)
        {
            var builder = new StringBuilder();
            foreach (var c in name)
            {
                if (c < 32 || Reserved.IndexOf(c) >= 0)
                    builder.AppendFormat("%{0:X2}", (int)c);
                else
                    builder.Append(c);
            }
            var escaped = builder.ToString();
            return escaped.Trim('.').Length == 0 ? escaped.Replace(".", "%2E") : escaped;
        }

        public static string Unescape(string name)
        {
            return Uri.UnescapeDataString(name);
        }

        public static string Stamp(DateTime date)
        {
            return date.Ticks.ToString("D19", CultureInfo.InvariantCulture);
        }

        public static DateTime DateFromStamp(string stamp)
        {
            return new DateTime(long.Parse(stamp, CultureInfo.InvariantCulture), DateTimeKind.Local);
        }
    }
}
