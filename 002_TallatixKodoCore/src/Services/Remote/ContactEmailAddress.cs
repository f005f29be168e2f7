using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Object used to parse metadata for contact email address
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ContactEmailAddress
    {
        /// <summary>
        /// The email address
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; }

        /// <summary>
        /// Name of the email address
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
