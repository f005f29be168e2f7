/*
 * String helpers for URL path encoding and readable file sizes.
 */
using System;
using System.Web;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class StringsUtils
    {
        /// <summary>
        /// UrlEncode already turns a literal '+' into %2b, so that replacement only affects spaces;
        /// encoded slashes become '/' again. "a b/c(1)" becomes "a%20b/c%281%29", and null returns
        /// null.
        /// </summary>
        public static string RawUrlEncode(string url)
        {
            if (url == null)
                return url;
            string path = HttpUtility.UrlEncode(url, System.Text.Encoding.UTF8)?.Replace("+", "%20")
                .Replace("'", "%27")
                .Replace("!", "%21")
                .Replace("*", "%2A")
                .Replace("(", "%28")
                .Replace(")", "%29")
                .Replace(":", "%3a")
                .Replace("%2F", "/")
                .Replace("%2f", "/");

            return path;
        }

        /// <summary>
        /// Divides by 1000 while the rounded quotient is at least 1 and keeps the larger unit only
        /// for whole numbers: 2000 gives "2.0 KB" and 1500 gives "1,500.0 bytes".
        /// </summary>
        public static string SizeSuffix(Int64 value)
        {
            string[] SizeSuffixes =
                   { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

            if (value < 0) { return "-" + SizeSuffix(-value); }

            int i = 0;
            decimal dValue = (decimal)value;
            while (Math.Round(dValue / new decimal(1000)) >= 1)
            {
                dValue /= new decimal(1000);
                i++;
            }

            return dValue % 1 == 0 ? string.Format("{0:n1} {1}", dValue, SizeSuffixes[i]) : string.Format("{0:n1} {1}", dValue * new decimal(1000), SizeSuffixes[i - 1]);
        }
    }
}
