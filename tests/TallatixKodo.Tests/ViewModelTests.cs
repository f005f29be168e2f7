using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Xunit;

namespace TallatixKodo.Tests
{
    // The password policy checks SetPasswordViewModel runs on every keystroke.
    public class ViewModelTests
    {
        private static readonly PasswordPolicyResult FullPolicy = new PasswordPolicyResult
        {
            MinPasswordLength = 8,
            UseLowerCaseLetters = true,
            UseUpperCaseLetters = true,
            UseNumbers = true,
            UseSpecialCharacters = true
        };

        [Theory]
        [InlineData("Secret#42", true)]
        [InlineData("Sec#42", false)]      // too short
        [InlineData("secret#42", false)]   // no uppercase
        [InlineData("SECRET#42", false)]   // no lowercase
        [InlineData("Secret#xy", false)]   // no digit
        [InlineData("Secret442", false)]   // no special character
        [InlineData("Secret#42ł", false)]  // a character outside printable ASCII
        public void PasswordPolicy_RequiresEachClassTheServerAsksFor(string password, bool valid)
        {
            Assert.Equal(valid, PasswordValidatorHelper.IsPasswordValid(password, FullPolicy));
        }

        [Fact]
        public void PasswordPolicy_WithoutRules_StillRefusesControlCharacters()
        {
            var policy = new PasswordPolicyResult { MinPasswordLength = 1 };

            Assert.True(PasswordValidatorHelper.IsPasswordValid("abc", policy));
            Assert.False(PasswordValidatorHelper.IsPasswordValid("a\tb", policy));
            Assert.False(PasswordValidatorHelper.IsNotContainSpecialUnAllowedCharacters("a\tb"));
        }
    }
}
