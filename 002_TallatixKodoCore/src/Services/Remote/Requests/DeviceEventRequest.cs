using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// device event request
    public class DeviceEventRequest
    {
        /// default constructor
        /// <param name="eventType">device event type</param>
        public DeviceEventRequest(DeviceEventType eventType)
        {
            // Sends the enum member name, so renaming a DeviceEventType member changes the value
            // sent.
            EventType = eventType.ToString();
        }
        /// type
        [JsonProperty("type")]
        public String EventType { get; set; }
    }
}
