/*
 * Login request body serialized with Newtonsoft.Json. The device id, device alias and application
 * version are computed each time they are read, not stored. The OS defaults to "WINDOWS". The
 * caller sets the credentials, the client id and secret, and the flag asking for a client secret.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using System;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Services.Remote.Reguests
{
    /// user login request
    public class LoginRequest
    {
        /// default constructor
        public LoginRequest()
        {
            // The default comes from the constructor and can be overwritten through the public
            // setter.
            DeviceOs = "WINDOWS";
        }
        /// device
        [JsonProperty("deviceId")]
        public String DeviceId
        {
            get
            {
                return ManufactureHelper.GetDeviceUuid();
            }
        }
        /// device alias
        [JsonProperty("deviceAlias")]
        public String DeviceAlias
        {
            get
            {
                // Uses the same whitespace removal and diacritic stripping as the deployment
                // confirmation name, so both requests report the machine in one form.
                return EncodingHelper.RemoveDiacritics(Regex.Replace(Environment.MachineName, @"\s+", String.Empty));
            }
        }
        /// application version
        [JsonProperty("appVersion")]
        public String AppVersion
        {
            get
            {
                // This is read at serialization time, so it reflects the configured version
                // current when the request body is built.
                return ApplicationConfigurationManager.ProductShortVersion;
            }
        }
        /// device OS
        [JsonProperty("deviceOs")]
        public string DeviceOs { get; set; }

        /// client id
        [JsonProperty("clientId")]
        public String ClientId { get; set; }

        /// client secret
        [JsonProperty("clientSecret")]
        public String ClientSecret { get; set; }

        /// username
        [JsonProperty("userName")]
        public string Username { get; set; }

        /// password
        [JsonProperty("password")]
        public string Password { get; set; }

        /// request client secret
        [JsonProperty("requestClientSecret")]
        public bool RequestClientSecret { get; set; }
    }
}
