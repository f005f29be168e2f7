using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Object used to parse metadata for event
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CalendarEventMetadata
    {
        /// <summary>
        /// Indicates the subject of the event
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; }
    }
}
