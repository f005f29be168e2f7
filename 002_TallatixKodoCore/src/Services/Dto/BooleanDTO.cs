/*
 * Wraps a single boolean under the JSON key "value".
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class BooleanDTO
    {
        [JsonProperty("value")]
        public bool Value { get; set; }
    }
}
