/*
 * Profile details for one user, with each stored field mapped to a camel-case JSON key.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class TallatixUserDetailsForUser
    {
        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("photoMD5")]
        public string PhotoMD5 { get; set; }

        /// <summary>
        /// Built on every read as FirstName, a space, then LastName. A null name concatenates as
        /// empty, so with both names null the result is a single space. It has only a getter.
        /// </summary>
        public string UserFullName { get { return FirstName + " " + LastName; } }
    }
}
