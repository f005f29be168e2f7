/*
 * Email metadata parsed from an element's JSON metadata. Opt-in serialization maps only the
 * "subject" field.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EmailMetadata
    {
        [JsonProperty(PropertyName = "subject")]
        public string Subject { get; set; }
    }
}
