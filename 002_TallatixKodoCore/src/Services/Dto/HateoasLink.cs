/*
 * One link made of an href and a rel. Opt-in mode serializes only these two properties, and Rel is
 * written as its enum name rather than its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonObject(MemberSerialization.OptIn)]
    public class HateoasLink
    {
        [JsonProperty("href")]
        public string Href { get; set; }
        [JsonProperty("rel")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Rel Rel { get; set; }
    }
}
