using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// my kodo request
    public class MyKodoRequest
    {
        /// limit
        [JsonProperty("limit")]
        public int Limit { get; set; }

        /// my kodo user guid
        [JsonProperty("myKodoUserGuid")]
        public string MyKodoUserGuid { get; set; }

        /// offset
        [JsonProperty("offset")]
        public int Offset { get; set; }
    }
}
