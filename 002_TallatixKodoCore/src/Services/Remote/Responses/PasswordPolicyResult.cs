/*
 * Password rules: a minimum length and four flags for character classes, with no JSON name
 * mapping.
 */
namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class PasswordPolicyResult
    {
        public int MinPasswordLength { get; set; }
        public bool UseLowerCaseLetters { get; set; }
        public bool UseUpperCaseLetters { get; set; }
        public bool UseNumbers { get; set; }
        public bool UseSpecialCharacters { get; set; }

    }
}
