/*
 * Parses an enum only by exact, case-sensitive member name. For a member named Red, "Red" parses,
 * while "red", "1" or null return defaultValue. A non-empty value with a T that is not an enum
 * makes Enum.IsDefined throw.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Extensions
{
    public static class StringExtension
    {
        public static T ToEnum<T>(this string value, T defaultValue) where T : struct
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            if (Enum.IsDefined(typeof(T), value))
                return (T)Enum.Parse(typeof(T), value);

            return defaultValue;
        }
    }
}
