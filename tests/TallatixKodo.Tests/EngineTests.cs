using System;
using System.Text;
using Tallatix.Kodo.Core.Services.Domain;
using Xunit;

namespace TallatixKodo.Tests
{
    public class EngineTests
    {
        private static string Token(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=');
        }

        [Fact]
        public void DeploymentToken_WellFormed_GivesServerAndUser()
        {
            var processor = new DeploymentTokenProcessor(Token("{\"kodoServer\":\"127.0.0.1:5443\",\"userName\":\"jdoe\"}"));

            Assert.True(processor.IsTokenValid());
            Assert.Equal("127.0.0.1:5443", processor.GetKodoServerToken());
            Assert.Equal("jdoe", processor.GetUserNameFromToken());
        }

        [Theory]
        [InlineData("not base64 at all!")]
        [InlineData("eyJ1c2VyTmFtZSI6Impkb2UifQ")]
        [InlineData("eyJrb2RvU2VydmVyIjoiaHR0cHM6Ly9ob3N0L3gifQ")]
        public void DeploymentToken_Malformed_IsRefused(string token)
        {
            Assert.False(new DeploymentTokenProcessor(token).IsTokenValid());
        }
    }
}
