using Newtonsoft.Json;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Object used to parse metadata for contact v2
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ContactV2Metadata
    {
        /// <summary>
        /// Collection of email addresses
        /// </summary>
        [JsonProperty("emailAddresses")]
        public List<ContactEmailAddress> EmailAddresses { get; set; }

        /// <summary>
        /// Given name of the contact
        /// </summary>
        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        /// <summary>
        /// Middle name of the contact
        /// </summary>
        [JsonProperty("middleName")]
        public string MiddleName { get; set; }

        /// <summary>
        /// Surname of the contact
        /// </summary>
        [JsonProperty("surname")]
        public string Surname { get; set; }
    }
}
