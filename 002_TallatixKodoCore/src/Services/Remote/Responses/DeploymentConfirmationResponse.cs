using Newtonsoft.Json;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// deployment confirmation response data
    public class DeploymentConfirmationResponse
    {
        /// client id
        [JsonProperty("clientId")]
        public String ClientId { get; set; }

        /// client secret
        [JsonProperty("clientSecret")]
        public String ClientSecret { get; set; }

        /// tsm node name
        [JsonProperty("tsmNodeName")]
        public String TsmNodeName { get; set; }

        /// tsm password
        [JsonProperty("tsmPassword")]
        public string TsmPassword { get; set; }

        /// tsm server address
        [JsonProperty("tsmServerAddress")]
        public string TsmServerAddress { get; set; }

        /// tsm ssl port
        [JsonProperty("tsmSslPort")]
        public int? TsmSslPort { get; set; }

        /// tsm ssl cert timestamp
        [JsonProperty("tsmSslCertTs")]
        public long? TsmSslCertTs { get; set; }

        /// tsm port
        [JsonProperty("tsmPort")]
        public int? TsmPort { get; set; }

        /// user guid
        [JsonProperty("userGuid")]
        public String UserGuid { get; set; }

        /// details
        [JsonProperty("details")]
        public String Details { get; set; }
    }
}
