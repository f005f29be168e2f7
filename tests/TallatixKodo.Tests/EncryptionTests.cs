/*
 * Checks that Encryption turns a password into a stored string and back. It also checks that
 * stored text it cannot read, including null and empty, comes back as an empty password.
 */
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Xunit;

namespace TallatixKodo.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void Password_SurvivesEncryptStringAndDecryptString()
        {
            var encrypted = Encryption.EncryptString("S3cret pass!".ToSecureString());

            // The stored form must not carry the plain text.
            Assert.DoesNotContain("S3cret", encrypted);
            Assert.Equal("S3cret pass!", Encryption.DecryptString(encrypted).ToInsecureString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("bm90IHByb3RlY3RlZA==")]
        public void DecryptString_GivesEmptyPasswordForEmptyOrForeignText(string stored)
        {
            Assert.Equal(string.Empty, Encryption.DecryptString(stored).ToInsecureString());
        }
    }
}
