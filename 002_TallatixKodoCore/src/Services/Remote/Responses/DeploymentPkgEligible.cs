using Newtonsoft.Json;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// deployment pkg diligible response data
    public class DeploymentPkgEligible
    {
        /// guid
        [JsonProperty("guid")]
        public string Guid { get; set; }

        /// platform
        [JsonProperty("platform")]
        public string Platform { get; set; }

        /// version
        [JsonProperty("version")]
        public string Version { get; set; }

        /// newestInProduction
        [JsonProperty("newestInProduction")]
        public bool NewestInProduction { get; set; }
    }
}
