/*
 * Checks that an embedded resource string, formatted with string.Format, puts the caller's
 * argument into its placeholder.
 */
using Tallatix.Kodo.Core.Properties;
using Xunit;

namespace TallatixKodo.Tests
{
    public class ResourcesTests
    {
        /// <summary>
        /// Only one argument is passed, so a placeholder other than {0} in the resource would throw
        /// FormatException.
        /// </summary>
        [Fact]
        public void EmbeddedString_FormatsWithCallersArgument()
        {
            // As GlobalShareHelper formats it with the share's name.
            Assert.Equal("A new file has been added to the shared folder Team.",
                string.Format(Resources.NewFileInGlobalShare, "Team"));
        }
    }
}
