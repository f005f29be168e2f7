/*
 * Body listing the email addresses to notify about a file link, with an optional password, under
 * the "emails" and "password" keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    public class FileLinkNotificationRequest
    {
        public FileLinkNotificationRequest()
        {
            // Starts empty so callers can add addresses without a null check.
            Emails = new List<string>();
        }

        /// emails
        [JsonProperty("emails")]
        public List<string> Emails { get; set; }

        /// password
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
