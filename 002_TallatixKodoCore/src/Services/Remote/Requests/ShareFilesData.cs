using Newtonsoft.Json;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// share files request
    public class ShareFilesData: RestorRequest
    {
        /// goSyncWorkstationGuid
        [JsonProperty("goSyncWorkstationGuid")]
        public String GoSyncWorkstationGuid { get; set; }

        /// namespace
        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        /// shareGuid
        [JsonProperty("shareGuid")]
        public string ShareGuid { get; set; }
    }
}
