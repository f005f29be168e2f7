using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Infrastructure.Rest
{
    /// <summary>
    /// The server's answer envelope without its payload type.
    /// </summary>
    public interface IRestResponseObject
    {
        KodoErrorCodes ErrorCode { get; set; }
    }
}
