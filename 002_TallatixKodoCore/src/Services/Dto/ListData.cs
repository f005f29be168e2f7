/*
 * Request body for list calls. Limit and Offset are always written to JSON, while DeviceGuid,
 * ShareGuid and Filter are omitted when null.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ListData
    {
        protected string deviceGuid;

        public ListData()
        {
            DeviceGuid = null;
            ShareGuid = null;
            Filter = null;
        }

        [JsonProperty("deviceGuid", NullValueHandling = NullValueHandling.Ignore)]
        public string DeviceGuid
        {
            // An empty string reads back as null, so NullValueHandling.Ignore drops an empty
            // device guid from the JSON instead of sending "".
            get
            {
                if (deviceGuid == "")
                    return null;
                return deviceGuid;
            }
            set { deviceGuid = value; }
        }

        /// <summary>
        /// No name is given, so the JSON key is the property name, Filter.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ListFilterData Filter { get; set; }

        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }

        [JsonProperty("shareGuid", NullValueHandling = NullValueHandling.Ignore)]
        public string ShareGuid { get; set; }
    }
}
