/*
 * Serializes the deployment confirmation body with Newtonsoft.Json. Name and DeviceId are computed
 * from the machine and helper calls on every read. Only Token and DeviceOs are set by callers.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using System;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Services.Remote.Reguests
{
    /// Deployment confirmation request
    public class DeploymentConfirmationRequest
    {
        /// default constructor
        public DeploymentConfirmationRequest()
        {

        }
        /// device name
        [JsonProperty("name")]
        public String Name
        {
            get
            {
                // All whitespace is removed from the machine name before diacritics are stripped,
                // so a machine named "My PC" is sent as "MyPC".
                return EncodingHelper.RemoveDiacritics(Regex.Replace(Environment.MachineName, @"\s+", String.Empty));
            }
        }
        /// token
        [JsonProperty("token")]
        public String Token { get; set; }
        /// device id
        [JsonProperty("deviceId")]
        public String DeviceId
        {
            get
            {
                return ManufactureHelper.GetDeviceUuid();
            }
        }
        /// device OS
        [JsonProperty("deviceOs")]
        public String DeviceOs { get; set; }
    }
}
