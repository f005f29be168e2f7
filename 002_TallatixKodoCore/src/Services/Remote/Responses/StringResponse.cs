/*
 * Wraps a single string read from the JSON key value.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class StringResponse
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
