using Tallatix.Kodo.Core.Services.Dto;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// list data by filter request
    public class ListDataSearchRequest
    {
        /// device guid
        public string deviceGuid { get; set; }

        /// directory
        public string directory { get; set; }

        /// filter
        public Filter filter { get; set; }

        /// global directory
        public bool global { get; set; }

        /// includeMyKodo
        public bool includeMyKodo { get; set; }

        /// limit
        public int limit { get; set; }

        /// myKodoUserGuid
        public string myKodoUserGuid { get; set; }

        /// offset
        public int offset { get; set; }

        /// request url
        public string requestUrl { get; set; }

        /// share guid
        public string shareGuid { get; set; }

        /// tallatix session id
        public string tallatixSessionId { get; set; }
    }
}
