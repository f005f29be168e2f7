using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// single element in device events listing
    public class DeviceEventListRecord
    {
        /// date
        [JsonProperty("date")]
        public long Date { get; set; }
        
        /// device
        [JsonProperty("device")]
        public NameAndGuidListRecord Device { get; set; }

        /// device event type
        [JsonProperty("type")]
        public string EventType { get; set; }
        
        /// guid
        [JsonProperty("guid")]
        public string Guid { get; set; }

        /// level
        [JsonProperty("level")]
        public DeviceEventLevel Level { get; set; }

        /// message
        [JsonProperty("message")]
        public string Message { get; set; }

        /// user
        [JsonProperty("user")]
        public NameAndGuidListRecord User { get; set; }
    }
}
