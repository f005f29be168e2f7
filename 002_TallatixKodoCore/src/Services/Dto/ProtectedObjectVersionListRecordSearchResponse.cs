/*
 * Short form of a version as listed in a protected object's Versions. It holds a guid plus
 * creation, deletion and last-write values, each nullable, and opt-in mode serializes only these
 * four.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecordSearchResponse
    {
        [JsonProperty(PropertyName = "creationDate")]
        public long? CreationDate { get; set; }
        [JsonProperty(PropertyName = "deletionDate")]
        public long? DeletionDate { get; set; }
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long? LastWriteDate { get; set; }
    }

}
