/*
 * Search criteria sent as JSON in opt-in mode. They cover a deleted flag, a directory, a name, a
 * parent record, external source ids, a point in time, a recursive flag and a list of element
 * types. The flags and the point in time are nullable, so each can be left unset.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectUserSearchRequest
    {
        [JsonProperty(PropertyName = "deleted")]
        public bool? Deleted { get; set; }
        [JsonProperty(PropertyName = "directory")]
        public string Directory { get; set; }
        [JsonProperty(PropertyName = "externalSourceIds")]
        public IEnumerable<string> ExternalSourceIds { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "parent")]
        public NameAndGuidListRecord Parent { get; set; }
        [JsonProperty(PropertyName = "pointInTime")]
        public long? PointInTime { get; set; }
        [JsonProperty(PropertyName = "recursive")]
        public bool? Recursive { get; set; }
        [JsonProperty(PropertyName = "types")]
        public List<ElementType> Types { get; set; }
    }
}
