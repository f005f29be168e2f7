/*
 * One service record read from JSON. It holds allowed and enabled flags, a guid, a name, a
 * version, and lists of feature records and setting keys.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ServiceListRecord
    {
        /// <summary>
        /// Both lists start empty, so callers get empty lists rather than null when the JSON omits
        /// these keys.
        /// </summary>
        public ServiceListRecord()
        {
            Features = new List<NameAndGuidListRecord>();
            SettingKeys = new List<CustomParameterKeyDetails>();
        }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("features")]
        public List<NameAndGuidListRecord> Features { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("settingKeys")]
        public List<CustomParameterKeyDetails> SettingKeys { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
