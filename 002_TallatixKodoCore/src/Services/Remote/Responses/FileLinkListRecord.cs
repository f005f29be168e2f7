/*
 * Describes one public file link: the link URL, whether it is password protected, an expiry value
 * and a description. Because the class is marked as a data contract, each DataMember property is
 * included when it is serialized.
 */
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [DataContract]
    public class FileLinkListRecord
    {
        /// <summary>
        /// Carries no JsonProperty attribute, so it is not tied to a camel-case server key the way
        /// Url and Details are.
        /// </summary>
        [DataMember]
        public bool ContainErrorResponse { get; set; }

        /// <summary>
        /// description
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("details")]
        public string Details { get; set; }
        /// <summary>
        /// Kept as the raw 64-bit value that arrives; this class does no conversion to a date.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("expirationDate")]
        public long ExpirationDate { get; set; }

        /// <summary>
        /// Like ContainErrorResponse, it has no JsonProperty name; it sits beside Url, which holds
        /// the link exactly as sent.
        /// </summary>
        [DataMember]
        public string FullUrl { get; set; }

        /// <summary>
        /// is the public link protected by password
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("passwordProtected")]
        public bool PasswordProtected { get; set; }
        /// <summary>
        /// the URL itself
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("url")]
        public string Url { get; set; }
    }
}
