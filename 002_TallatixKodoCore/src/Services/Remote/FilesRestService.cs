/*
 * Moves single files between the logged-in user's remote directory and local streams over the REST
 * client inherited from KodoHttpRestClient. Both methods build the same resource URL from a path
 * and a name, tag it with the user GUID from GlobalService.Settings, and attach Tallatix headers
 * that name the operation. GetFile requests a restore, optionally of an older version picked by
 * timestamp, and returns the response stream. PutFile sends a plain, unencrypted stream as an
 * automatic-backup upload.
 */
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class FilesRestService : KodoHttpRestClient
    {
        public FilesRestService(string server) : base(server)
        {
        }

        /// <summary>
        /// Download file from logged user directory
        /// </summary>
        public Stream GetFile(string path, string name, DateTime? modificationTime = null)
        {
            // Name is checked before path, so when both are blank the exception names "name".
            // Values that contain only whitespace count as missing.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("name");

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");

            // Path is appended directly after "res/file", so it needs a leading separator: path
            // "\docs" with name "a.txt" gives "res/file\docs\a.txt", which becomes
            // "res/file/docs/a.txt" after the slash swap.
            string url = StringsUtils.RawUrlEncode("res/file" + Path.Combine(path, name).Replace("\\", "/"));
            UrlBuilder builder = new UrlBuilder(url);
            builder.AddParam(QueryStringKey.myKodoUserGuid, GlobalService.Settings.UserGuid);

            if (modificationTime.HasValue)
            {
                // The history parameter carries the requested version's time as a Unix timestamp.
                // When it is left out, the request names no version.
                builder.AddParam(QueryStringKey.history, DateTimeHelper.DateTimeToUnixTimeStamp(modificationTime.Value).ToString());
            }

            url = builder.Build();
            var headers = new Dictionary<string, string>();
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.RESTORE_SELECTED.ToString());

            return GetStream(url, headers, -1);
        }

        /// <summary>
        /// Upload file, which is NON ENCRYPTED
        /// </summary>
        public RestResponseObject<ResponseType> PutFile<ResponseType>(Stream stream, string path, string name, DateTime? modificationTime = null)
        {
            // A missing time defaults to the local clock, and this happens before any argument
            // check runs.
            if (!modificationTime.HasValue)
                modificationTime = DateTime.Now;

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("name");

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");

            if (stream == null)
                throw new ArgumentNullException("stream");

            string url = StringsUtils.RawUrlEncode("res/file" + Path.Combine(path, name).Replace("\\", "/"));
            UrlBuilder urlBuilder = new UrlBuilder(url);
            urlBuilder.AddParam(QueryStringKey.myKodoUserGuid, GlobalService.Settings.UserGuid);
            url = urlBuilder.Build();

            // Reading Length needs a stream that supports it. The same size goes into both the
            // total-length and length headers, so the file goes up as a single piece.
            var fileSize = stream.Length;

            var headers = new Dictionary<string, string>();
            headers.Add(HttpHeaderKey.TALLATIX_TOTAL_LENGTH, fileSize.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_LENGTH, fileSize.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(name));

            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(modificationTime.Value);
            headers.Add(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());

            return PutStream<ResponseType>(headers, stream, url, fileSize, base.CountTimeoutInSecond(fileSize));
        }
    }
}
