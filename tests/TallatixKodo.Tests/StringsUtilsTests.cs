/*
 * Checks that RawUrlEncode keeps slashes and encodes the colon, space and parentheses in lowercase
 * hex.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Xunit;

namespace TallatixKodo.Tests
{
    public class StringsUtilsTests
    {
        [Fact]
        public void RawUrlEncode_KeepsSlashesAndEncodesSpacesAndDriveColon()
        {
            Assert.Equal("C%3a/My%20Docs/a%281%29.txt", StringsUtils.RawUrlEncode("C:/My Docs/a(1).txt"));
        }
    }
}
