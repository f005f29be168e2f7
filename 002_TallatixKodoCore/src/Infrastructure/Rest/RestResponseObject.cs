using System.Runtime.Serialization;
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Infrastructure.Rest
{
    /// <summary>
    /// The server's answer envelope: an error code (OK on success) and the payload. ErrorResponse
    /// holds the error payload on the client side and is never null.
    /// </summary>
    [DataContract]
    public class RestResponseObject<T> : IRestResponseObject
    {
        public RestResponseObject()
        {
            ErrorResponse = new ErrorResponse();
        }

        [DataMember]
        [JsonProperty("errorCode")]
        public KodoErrorCodes ErrorCode { get; set; }

        [DataMember]
        [JsonProperty("content")]
        public T Content { get; set; }

        [DataMember]
        [JsonIgnore]
        public ErrorResponse ErrorResponse { get; set; }
    }
}
