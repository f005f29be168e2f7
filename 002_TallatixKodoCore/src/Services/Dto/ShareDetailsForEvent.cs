using System.Collections.Generic;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;

namespace Tallatix.Kodo.Core.Services.Dto
{
    /// <summary>
    /// Share details from a server event: shared paths, sources and share type.
    /// </summary>
    public class ShareDetailsForEvent : BaseEventDTO
    {

        [Newtonsoft.Json.JsonProperty("sharedPaths")]
        public List<ProtectedObjectListRecordForShareList> SharedPaths { get; set; }

        [Newtonsoft.Json.JsonProperty("shareSources")]
        public List<ShareSourceDetailsForDevice> ShareSources { get; set; }
        
        [Newtonsoft.Json.JsonProperty("type")]
        public ShareType Type { get; set; }
    }
}
