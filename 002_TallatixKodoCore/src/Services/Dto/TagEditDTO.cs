/*
 * JSON body carrying a tag's editable name, description and scope, as built by
 * TagDTO.ToTagEditDTO.
 */
using Tallatix.Kodo.Core.Services.Enums;
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class TagEditDTO
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("scope")]
        public TagScope Scope { get; set; }
    }
}
