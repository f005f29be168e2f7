/*
 * Extension methods that let request-building code call the shared URL-encoding and Unix-timestamp
 * helpers directly on strings and dates.
 */
using System;
using Tallatix.Kodo.Core.Infrastructure.Helpers;

namespace Tallatix.Kodo.Core.Services.Extensions
{
    public static class RestExtension
    {
        public static string RawUrlEncode(this string url)
        {
            return StringsUtils.RawUrlEncode(url);
        }

        public static long DateTimeToUnixTimeStamp(this DateTime dateTime)
        {
            return DateTimeHelper.DateTimeToUnixTimeStamp(dateTime);
        }
    }
}
