using System;
using Newtonsoft.Json.Linq;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;

namespace Tallatix.Kodo.Core.Services.Domain
{
    /// <summary>
    /// A deployment token is the base64 form (padding may be left off) of a UTF-8 JSON object:
    /// {"kodoServer": "host[:port]", "userName": "name"}. It is well formed when it decodes and
    /// names a server; the user name may be empty.
    /// </summary>
    public class DeploymentTokenProcessor : IDeploymentTokenProcessor
    {
        private readonly JObject _content;

        public DeploymentTokenProcessor(string token)
        {
            try
            {
                _content = JObject.Parse(EncodingHelper.DecodeBase64(EncodingHelper.PaddingToken(token.Trim())));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Deployment token cannot be read.");
            }
        }

        public bool IsTokenValid()
        {
            var server = GetKodoServerToken();
            return !string.IsNullOrEmpty(server)
                && server.IndexOfAny(new[] { '/', '\\', '?', '#', '@', ' ' }) < 0
                && Uri.IsWellFormedUriString("https://" + server, UriKind.Absolute);
        }

        public string GetUserNameFromToken()
        {
            return Read("userName");
        }

        public string GetKodoServerToken()
        {
            return Read("kodoServer");
        }

        private string Read(string name)
        {
            return _content?[name]?.Type == JTokenType.String ? (string)_content[name] : null;
        }
    }
}
