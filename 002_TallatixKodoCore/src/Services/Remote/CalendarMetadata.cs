using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Object used to parse metadata for calendar
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CalendarMetadata
    {
        /// <summary>
        /// Indicates the name of the calendar
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
