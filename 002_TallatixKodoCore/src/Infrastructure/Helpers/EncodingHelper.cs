/*
 * Helpers for Base64 text: padding restores a token to a length that is a multiple of four, and
 * decoding reads the bytes as UTF-8.
 */
using System;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class EncodingHelper
    {
        public static string DecodeBase64(string base64)
        {
            var data = Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(data);
        }

        public static string PaddingToken(string base64)
        {
            // Example: a 6-character token gets "==" to reach 8.
            while (base64.Length % 4 != 0)
            {
                base64 += "=";
            }

            return base64;
        }

        public static string RemoveDiacritics(string text)
        {
            var bytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(text);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
