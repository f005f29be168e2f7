/*
 * Gives a RestService bound to one server address and adds no members, so its requests are only
 * the ones RestService itself provides.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System.Net.Http;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class PackageDownloadService : RestService
    {
        public PackageDownloadService(string server) : base(server)
        {
        }
    }
}
