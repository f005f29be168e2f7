/*
 * Uploads log text to the server: SendLogFileContent hands the string to the inherited Put as an
 * octet-stream body for the logs/store endpoint. The server and client credentials pass through
 * the constructor to the LoginService base.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Infrastructure.DTO;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class FileStoreService : LoginService
    {
        public FileStoreService(string server, string clientId, string clientSecret) : base(server, clientId, clientSecret)
        {
        }
        /// <summary>
        /// Makes exactly one Put call and does not check the content first, so a null or empty
        /// string goes straight to Put.
        /// </summary>
        public void SendLogFileContent(string content)
        {
            Put("logs/store", content, HttpContentType.CONTENT_TYPE_OCTET_STREAM);
        }
    }
}
