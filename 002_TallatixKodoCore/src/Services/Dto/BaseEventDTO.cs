/*
 * JSON shape pairing a guid with a name, mapped to the keys "guid" and "name".
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class BaseEventDTO
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
