using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Xunit;

namespace TallatixKodo.Tests
{
    public class IncludeExcludeTests
    {
        [Theory]
        [InlineData("/home/user/Documents", "/home/user/Documents", true)]
        [InlineData("/home/user/Documents/", "/home/user/Documents", true)]
        [InlineData("/home/user/Music", "/home/user/Documents", false)]
        public void RulePath_DecidesLinuxDirectory(string directory, string rulePath, bool matches)
        {
            Assert.Equal(matches, DirectoryHelper.IsSubdirectory(directory, rulePath));
        }
    }
}
