/*
 * Wraps one guid string so that it serializes as a "guid" member in JSON and as a DataMember.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class StringGuid
    {
        [DataMember]
        [JsonProperty("guid")]
        public string Guid { get; set; }

        public StringGuid(string guid)
        {
            Guid = guid;
        }
    }
}
