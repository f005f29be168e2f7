using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// list data request
    public class ListDataRequest
    {
        /// device guid
        [JsonProperty("deviceGuid")]
        public string DeviceGuid { get; set; }
        
        /// device id
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        /// directory
        [JsonProperty("directory")]
        public string Directory { get; set; }
        
        /// element type
        [JsonProperty("fileType")]
        public ElementType FileType { get; set; }
        
        /// filter
        [JsonProperty("filter")]
        public string Filter { get; set; }
        
        /// goSyncWorkstationGuid
        [JsonProperty("goSyncWorkstationGuid")]
        public string GoSyncWorkstationGuid { get; set; }
        
        /// history
        [JsonProperty("history")]
        public bool History { get; set; }
        
        /// includeSubDirs
        [JsonProperty("includeSubDirs")]
        public bool IncludeSubDirs { get; set; }
        
        /// limit
        [JsonProperty("limit")]
        public int Limit { get; set; }
        
        /// listAllRequest
        [JsonProperty("listAllRequest")]
        public bool ListAllRequest { get; set; }

        /// myKodoUserGuid
        [JsonProperty("myKodoUserGuid")]
        public string MyKodoUserGuid { get; set; }

        /// name
        [JsonProperty("name")]
        public string Name { get; set; }
        
        /// namespace
        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        /// offset
        [JsonProperty("offset")]
        public int Offset { get; set; }
        
        /// pointInTime
        [JsonProperty("pointInTime")]
        public long PointInTime { get; set; }

        /// request type
        [JsonProperty("requestType")]
        public string RequestType { get; set; }

        /// request url
        [JsonProperty("requestUrl")]
        public string RequestUrl { get; set; }

        /// session id
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        /// share guid
        [JsonProperty("shareGuid")]
        public string ShareGuid { get; set; }

        /// tallatixSessionId
        [JsonProperty("tallatixSessionId")]
        public string TallatixSessionId { get; set; }
    }
}
