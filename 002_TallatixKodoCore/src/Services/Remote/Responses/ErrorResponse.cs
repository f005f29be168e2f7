using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// error data response
    public class ErrorResponse
    {
        /// description
        [JsonProperty("description")]
        public String Description { get; set; }

        /// detailed information
        [JsonProperty("details")]
        public String Details { get; set; }

        /// errors
        [JsonProperty("errors")]
        public List<ErrorResponse> Errors { get; set; }
    }
}
