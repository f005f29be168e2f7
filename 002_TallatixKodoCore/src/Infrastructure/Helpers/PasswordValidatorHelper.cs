/*
 * Checks a candidate password against a PasswordPolicyResult. IsPasswordValid runs the length
 * check, then each character-class check the policy switches on, then rejects characters outside
 * printable ASCII whatever the policy says. Each check is also public on its own.
 */
using Tallatix.Kodo.Core.Services.Remote.Responses;

using System.Collections.Generic;
using System.Linq;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public partial class PasswordValidatorHelper
    {
        /// <summary>
        /// Characters that count toward the special-character rule; the space is included, so a
        /// password containing a space meets that rule.
        /// </summary>
        private static List<char> AllowedSpecialCharacters = new List<char>(
            new char[] {
                '!',
                '"',
                '#',
                '$',
                '%',
                '&',
                '\'',
                '(',
                ')',
                '*',
                '+',
                ',',
                '-',
                '.',
                '/',
                ':',
                ';',
                '<',
                '=',
                '>',
                '?',
                '@',
                '[',
                '\\',
                ']',
                '^',
                '_',
                '`',
                '{',
                '|',
                '}',
                '~',
                ' '
            });

        public static bool CheckLength(string text, int minimumLength)
        {
            return (text.Length >= minimumLength);
        }
        /// <summary>
        /// char.IsUpper, IsLower and IsNumber also accept non-ASCII characters, but IsPasswordValid
        /// rejects those later in its final check.
        /// </summary>
        public static bool IsContainUppercase(string text)
        {
            return text.Any(c => char.IsUpper(c));
        }
        public static bool IsContainLowercase(string text)
        {
            return text.Any(c => char.IsLower(c));
        }
        public static bool IsContainNumbers(string text)
        {
            return text.Any(c => char.IsNumber(c));
        }
        public static bool IsContainSpecialAllowedCharacters(string text)
        {
            return text.Any(c => AllowedSpecialCharacters.Contains(c));
        }
        /// <summary>
        /// Accepts only codes 32 to 127: a tab or "é" gives false. An empty string gives true.
        /// </summary>
        public static bool IsNotContainSpecialUnAllowedCharacters(string text)
        {
            foreach (char ch in text)
            {
                if ((ch < ' ') || (ch > 127) )
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Stops at the first failed check. With a minimum of 8 and numbers required, "Password"
        /// passes length but fails on numbers.
        /// </summary>
        public static bool IsPasswordValid(string text, PasswordPolicyResult passwordPolicy)
        {
            if(!CheckLength(text, passwordPolicy.MinPasswordLength))
            {
                return false;
            }
            if(passwordPolicy.UseLowerCaseLetters && !IsContainLowercase(text))
            {
                return false;
            }
            if(passwordPolicy.UseNumbers && !IsContainNumbers(text))
            {
                return false;
            }
            if (passwordPolicy.UseSpecialCharacters && !IsContainSpecialAllowedCharacters(text))
            {
                return false;
            }
            if (passwordPolicy.UseUpperCaseLetters && !IsContainUppercase(text))
            {
                return false;
            }
            if(!IsNotContainSpecialUnAllowedCharacters(text))
            {
                return false;
            }
            return true;
        }
    }
}
