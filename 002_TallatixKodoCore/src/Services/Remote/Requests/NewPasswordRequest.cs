using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// data for request for new password
    public class NewPasswordRequest
    {
        /// password cookie
        [JsonProperty("passwordCookie")]
        public string PasswordCookie { get; set; }

        /// new password
        [JsonProperty("newPassword")]
        public string NewPassword { get; set; }

        /// old password
        [JsonProperty("oldPassword")]
        public string OldPassword { get; set; }

        /// device guid
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        /// user name
        [JsonProperty("userName")]
        public string UserName { get; set; }

        /// request url
        [JsonProperty("requestUrl")]
        public string RequestUrl { get; set; }
    }
}
