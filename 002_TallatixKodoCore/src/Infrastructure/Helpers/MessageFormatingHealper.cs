/*
 * Picks the grammatical form of a word to go with a count, following Czech, Polish or English
 * plural rules. GetWordFormByCurrentCulture chooses the rule from the current thread's UI culture
 * name and passes the supplied forms to it; the English rule uses only the first two. Counts are
 * taken as absolute values, so negative counts follow the same rules.
 */
using System;
using System.Threading;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class MessageFormatingHealper
    {
        /// <summary>
        /// 1 gives singular and 2 to 4 give plural1; everything else, including 0 and 22, gives
        /// plural2. int.MinValue makes Math.Abs throw OverflowException.
        /// </summary>
        public static string CzechEnumeration(int number, string singular, string plural1, string plural2)
        {
            number = Math.Abs(number);

            if (number == 1)
            {
                return singular;
            }
            else if (number >= 2 && number <= 4)
            {
                return plural1;
            }
            return plural2;
        }

        public static string EnglishEnumeration(int number, string singular, string plural)
        {
            number = Math.Abs(number);

            if (number == 1)
            {
                return singular;
            }
            return plural;
        }

        public static string GetWordFormByCurrentCulture(int number, string singular, string plural1, string plural2)
        {
            var cultureInfo = Thread.CurrentThread.CurrentUICulture;

            // Matches exact culture names only: pl-PL or cs-CZ, in any case. A neutral pl or cs
            // culture falls to the English rule, which uses plural1 as its plural.
            if (cultureInfo.Name.Equals(LocalizationHelper.PolishShortcut, StringComparison.InvariantCultureIgnoreCase))
            {
                return PolishEnumeration(number, singular, plural1, plural2);
            }
            else if (cultureInfo.Name.Equals(LocalizationHelper.CzechShortcut, StringComparison.InvariantCultureIgnoreCase))
            {
                return CzechEnumeration(number, singular, plural1, plural2);
            }
            return EnglishEnumeration(number, singular, plural1);
        }

        public static string PolishEnumeration(int number, string singular, string plural1, string plural2)
        {
            number = Math.Abs(number);

            if (number == 1)
            {
                return singular;
            }
            else if (number >= 2 && number <= 4)
            {
                return plural1;
            }
            else if (number >= 5 && number <= 19)
            {
                return plural2;
            }
            // Above 19 the last digit decides: 22 to 24, 32 or 102 take plural1, while 21, 25 or
            // 100 take plural2. A count of 0 also reaches this point and ends in plural2.
            int lastDigit = number % 10;
            bool lastDigitTwoToFour = lastDigit >= 2 && lastDigit <= 4;
            if (number > 19)
            {
                if (lastDigitTwoToFour)
                {
                    return plural1;
                }
                return plural2;
            }
            return plural2;
        }
    }
}
