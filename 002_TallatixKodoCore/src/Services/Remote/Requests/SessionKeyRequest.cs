using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// session key request
    public class SessionKeyRequest
    {
        /// tallatixSessionId
        [JsonProperty("tallatixSessionId")]
        public string TallatixSessionId { get; set; }
        /// total length
        [JsonProperty("totalLength")]
        public long TotalLength { get; set; }
        /// progress size
        [JsonProperty("progressSize")]
        public long ProgressSize { get; set; }
        /// operation
        [JsonProperty("operation")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TallatixOperation Operation { get; set; }
        /// private key
        [JsonProperty("privateKey")]
        public string PrivateKey { get; set; }
    }
}
