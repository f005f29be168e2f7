using Newtonsoft.Json;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// client credentials for communication over API
    public class ClientCredentials
    {
        /// client id
        [JsonProperty("clientId")]
        public String ClientId { get; set; }

        /// client secret
        [JsonProperty("clientSecret")]
        public String ClientSecret { get; set; }
    }
}
