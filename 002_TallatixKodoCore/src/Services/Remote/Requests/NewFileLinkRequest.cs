/*
 * Body for creating a file link, with its lifetime as a long and an optional password.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    public class NewFileLinkRequest
    {
        /// lifetime
        [JsonProperty("lifetime")]
        public long Lifetime { get; set; }

        /// password
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
