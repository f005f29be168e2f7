/*
 * Share event entity read from JSON, listing shared paths, share sources and the share type. It
 * has no ToElement, so EntityEventListRecord.ToElement returns null for it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ShareDetailsForEvent : BaseEventDTO
    {

        [JsonProperty("sharedPaths")]
        public List<ProtectedObjectListRecordForShareList> SharedPaths { get; set; }

        [JsonProperty("shareSources")]
        public List<ShareSourceDetailsForDevice> ShareSources { get; set; }
        
        [JsonProperty("type")]
        public ShareType Type { get; set; }
    }
}
