using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// kerberos token login request
    public class KerberosLoginRequest
    {
        /// token
        [JsonProperty("token")]
        public string Token { get; set; }

        /// device id
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        /// device OS
        [JsonProperty("deviceOs")]
        public string DeviceOs { get; set; }
    }
}
