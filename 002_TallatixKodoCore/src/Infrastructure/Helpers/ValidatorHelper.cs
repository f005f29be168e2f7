/*
 * Checks e-mail syntax in two steps. First, the part after the first "@" is converted to its ASCII
 * (Punycode) form. Then the whole address is matched against a pattern that allows a quoted or
 * dot-separated local part, and a domain name or a bracketed IPv4 literal. Timeouts and invalid
 * domain names give false.
 */
using System;
using System.Globalization;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class ValidatorHelper
    {
        private static readonly string pattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

        private static string DomainMapper(Match match)
        {
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            domainName = idn.GetAscii(domainName);

            return match.Groups[1].Value + domainName;
        }

        public static bool IsValidEmail(string mail)
        {
            if (String.IsNullOrEmpty(mail))
                return false;

            try
            {
                mail = Regex.Replace(mail, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(400));

                return Regex.IsMatch(mail, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Any other error is logged and also ends in false.
                Serilog.Log.Error(ex, "IsValidEmail error: ");
            }

            return false;
        }
    }
}
