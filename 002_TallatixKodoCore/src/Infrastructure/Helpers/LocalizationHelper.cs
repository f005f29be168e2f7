/*
 * Maps between three forms of the UI language choice: the display name in the language list, its
 * position in that list, and the culture name stored as a shortcut. Position 0 is the
 * system-language entry from resources, with an empty shortcut. Czech, English and Polish follow
 * at positions 1 to 3, in the order GetLanguageList returns them. Every conversion compares
 * case-insensitively with the invariant culture and falls back to the system-language choice on
 * unknown or null input.
 */
using Tallatix.Kodo.Core.Properties;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class LocalizationHelper
    {
        public static readonly string Czech = "Český";
        public static readonly string English = "English";
        public static readonly string Polish = "Polski";

        public static readonly string CzechShortcut = "cs-CZ";
        public static readonly string EnglishShortcut = "en";
        public static readonly string PolishShortcut = "pl-PL";

        public static List<string> GetLanguageList()
        {
            // The order is fixed, because list positions are the indexes the other methods use;
            // for example, index 3 is Polski.
            return new List<string>() { Properties.Resources.AsWindows, Czech, English, Polish };
        }

        /// <summary>
        /// An index outside 0 to 3 gives the empty shortcut, the same as 0. Example: 1 gives cs-CZ.
        /// </summary>
        public static string IndexToShortcut(int index)
        {
            string shortcut = "";
            try
            {
                if (index == 1)
                {
                    return CzechShortcut;
                }
                else if (index == 2)
                {
                    return EnglishShortcut;
                }
                else if (index == 3)
                {
                    return PolishShortcut;
                }
                else if (index == 0)
                {
                    return "";
                }
            }
            catch
            {
            }
            return shortcut;
        }

        /// <summary>
        /// Null input throws inside the try and is caught, so it gives 0 like any unmatched name.
        /// </summary>
        public static int LanguageToIndex(string language)
        {
            int index = 0;
            try
            {
                if (language.Equals(Czech, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 1;
                }
                else if (language.Equals(English, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 2;
                }
                else if (language.Equals(Polish, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 3;
                }
                else if (language.Equals(Properties.Resources.AsWindows, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 0;
                }
            }
            catch
            {
            }
            return index;
        }

        /// <summary>
        /// A null shortcut throws on the first Equals and is caught. The IsNullOrEmpty branch is
        /// therefore reached only for the empty string, and both cases give 0. Example: PL-pl
        /// matches pl-PL and gives 3.
        /// </summary>
        public static int ShortcutToIndex(string shortcut)
        {
            int index = 0;
            try
            {
                if (shortcut.Equals(CzechShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 1;
                }
                else if (shortcut.Equals(EnglishShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 2;
                }
                else if (shortcut.Equals(PolishShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return 3;
                }
                else if (String.IsNullOrEmpty(shortcut))
                {
                    return 0;
                }
            }
            catch
            {
            }
            return index;
        }

        /// <summary>
        /// Unknown shortcuts and null give the system-language entry. Round trip example: pl-PL
        /// gives Polski, and ToLanguageShortcut(Polski) gives pl-PL back.
        /// </summary>
        public static string ShortcutToLanguage(string shortcut)
        {
            string language = Properties.Resources.AsWindows;//default
            try
            {
                if (shortcut.Equals(CzechShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return Czech;
                }
                else if (shortcut.Equals(EnglishShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return English;
                }
                else if (shortcut.Equals(PolishShortcut, StringComparison.InvariantCultureIgnoreCase))
                {
                    return Polish;
                }
                else if (String.IsNullOrEmpty(shortcut))
                {
                    return Properties.Resources.AsWindows;
                }
            }
            catch
            {
            }
            return language;
        }

        /// <summary>
        /// Unmatched or null names give the empty shortcut, which ShortcutToIndex and
        /// ShortcutToLanguage read as the system-language choice.
        /// </summary>
        public static string ToLanguageShortcut(string language)
        {
            string shortcut = string.Empty;//default
            try
            {
                if (language.Equals(Czech, StringComparison.InvariantCultureIgnoreCase))
                {
                    return CzechShortcut;
                }
                else if (language.Equals(English, StringComparison.InvariantCultureIgnoreCase))
                {
                    return EnglishShortcut;
                }
                else if (language.Equals(Polish, StringComparison.InvariantCultureIgnoreCase))
                {
                    return PolishShortcut;
                }
                else if (language.Equals(Properties.Resources.AsWindows, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "";
                }
            }
            catch
            {
            }
            return shortcut;
        }
    }
}
