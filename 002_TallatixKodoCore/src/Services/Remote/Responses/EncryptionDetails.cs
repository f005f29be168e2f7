using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// encryption details for element
    public class EncryptionDetails
    {
        /// encryption key
        [JsonProperty("key")]
        public string Key { get; set; }

        /// encryption hash code
        [JsonProperty("eHashCode")]
        public string EHashCode { get; set; }
    }
}
