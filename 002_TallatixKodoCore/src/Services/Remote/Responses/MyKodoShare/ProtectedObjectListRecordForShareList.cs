/*
 * Describes one shared path entry with its owner, directory and names, and keeps its type in two
 * forms, an enum and a string.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class ProtectedObjectListRecordForShareList
    {
        /// <summary>
        /// These two fields change together: setting Type stores its enum name, and setting
        /// StringType parses it with ToEnum.
        /// </summary>
        private ElementType _type;
        private string _stringType;

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("tallatixUser")]
        public NameAndGuidListRecord TallatixUser { get; set; }

        [JsonProperty("directory")]
        public string Directory { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonIgnore]
        public ElementType Type { get => _type; set { _type = value; _stringType = value.ToString(); } }

        /// <summary>
        /// JSON reads and writes this string form, and the getter returns the stored string exactly
        /// as set; Type is derived with NOT_DEFINED passed to ToEnum as the fallback.
        /// </summary>
        [JsonProperty("type")]
        public string StringType
        {
            get => _stringType;

            set
            {
                _stringType = value;
                _type = _stringType.ToEnum(ElementType.NOT_DEFINED);
            }
        }
    }
}
