/*
 * Converts between Unix epoch values and DateTime. The from-number methods add milliseconds or
 * seconds to a UTC 1970 epoch and return local time. The to-number methods shift the input to UTC
 * and truncate the elapsed span to a long.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class DateTimeHelper
    {
        public static DateTime ConvertMilisecondToDateTime(long date)
        {
            var newDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            newDate = newDate.AddMilliseconds(date);
            return newDate.ToLocalTime();
        }

        public static DateTime ConvertSecondsToDateTime(long date)
        {
            var newDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            newDate = newDate.AddSeconds(date);
            return newDate.ToLocalTime();
        }

        public static long DateTimeToUnixMilisecond(DateTime dateTime)
        {
            // ToUniversalTime treats an input of Unspecified kind as local time.
            return (long)(dateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds;
        }

        public static long DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
        }

    }
}
