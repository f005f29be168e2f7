/*
 * Drops everything below whole seconds, so 12:30:45.678 becomes 12:30:45. The rebuilt value has
 * Kind Unspecified whatever the input's Kind was.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Extensions
{
    public static class NetFrameworkExtensions
    {
        public static DateTime TruncateMiliseconds(this DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
        }
    }
}
