using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// device storage stats response
    public class DeviceStorageStatsResponse
    {
        /// total data of device
        [JsonProperty("totalData")]
        public long TotalData { get; set; }

        /// total deduplicated data of device
        [JsonProperty("totalDataDedup")]
        public long TotalDataDedup { get; set; }

        /// total files on device
        [JsonProperty("totalFiles")]
        public long TotalFiles { get; set; }

        /// active files on device
        [JsonProperty("activeFiles")]
        public long ActiveFiles { get; set; }
    }
}
