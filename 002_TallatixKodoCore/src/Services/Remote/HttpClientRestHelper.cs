using Newtonsoft.Json;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Handlers;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class HttpClientRestHelper
    {
        protected string Server { get { return _server; } }
        public static string Language = "";
        protected static bool NeedAuthorization = false;
        private string _server;
        /// <summary>
        /// Static, and overwritten by every constructor, so cookies persist across clients and
        /// across instances.
        /// </summary>
        private static CookieContainer CookieContainer;

        public HttpClientRestHelper(string server, CookieContainer cookieContainer)
        {
            _server = server;
            CookieContainer = cookieContainer;
        }

        /// <summary>
        /// Builds the same headers as the one-argument overload, plus IV under the encrypted-hash
        /// key. Size goes in as-is, the display name is URL-encoded, and BackupDate becomes a Unix
        /// timestamp.
        /// </summary>
        public static Dictionary<string, string> GetFileSystemChangeHeaders(FileSystemChangeDto file, string IV)
        {
            var headers = new Dictionary<string, string>{
                                { HttpHeaderKey.TALLATIX_LENGTH, file.Size.ToString() },
                                { HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(file.Ll) }
                                };

            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(file.BackupDate);
            headers.Add(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_HASHCODE, file.CheckSum);
            headers.Add(HttpHeaderKey.TALLATIX_EHASHCODE, IV);

            return headers;
        }

        public static Dictionary<string, string> GetFileSystemChangeHeaders(FileSystemChangeDto file)
        {
            var headers = new Dictionary<string, string>{
                                { HttpHeaderKey.TALLATIX_LENGTH, file.Size.ToString() },
                                { HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(file.Ll) }
                                };

            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(file.BackupDate);
            headers.Add(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_HASHCODE, file.CheckSum);

            return headers;
        }

        public static Dictionary<string, string> GetElementHeaders(Element el, TallatixOperation operation)
        {
            var headers = new Dictionary<string, string>{
                                { HttpHeaderKey.TALLATIX_LENGTH, el.ElementSize.ToString() },
                                { HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(el.DisplayName) }
                                };

            var modTime = el.LastWriteTime;
            // LastWriteTime is written with plain ToString, not converted to a Unix timestamp as
            // in the other builders. When it has no value, the default of its type is sent.
            headers.Add(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.GetValueOrDefault().ToString());
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, operation.ToString());

            return headers;
        }

        /// <summary>
        /// Works like the file-change builders but adds no checksum, and the caller chooses the
        /// operation instead of it being fixed to AUTO_BACKUP.
        /// </summary>
        public static Dictionary<string, string> GetRestoreObjectHeaders(RestoreObject file, TallatixOperation operation)
        {
            var headers = new Dictionary<string, string>{
                                { HttpHeaderKey.TALLATIX_LENGTH, file.Size.ToString() },
                                { HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(file.Ll) }
                                };

            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(file.BackupDate);
            headers.Add(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            headers.Add(HttpHeaderKey.TALLATIX_OPERATION, operation.ToString());

            return headers;
        }
        /// <summary>
        /// Replaces the value when the key already exists, where Dictionary.Add would throw, and
        /// adds the key otherwise.
        /// </summary>
        public static void SetHeadersKey(Dictionary<string, string> headers, string key, string value)
        {
            if (headers.ContainsKey(key))
            {
                headers[key] = value;
            }
            else
                headers.Add(key, value);
        }

        /// <summary>
        /// Each call builds a new client and handler; callers dispose it, except GetStream, whose
        /// stream is read after it returns, while the shared cookie container lives on.
        /// </summary>
        public HttpClient GetClient()
        {
            var handler = new HttpClientHandler { CookieContainer = CookieContainer, UseCookies= true };

            return new HttpClient(new KodoSetUpHandler() { InnerHandler = handler });
        }


        #region GET 

        /// <summary>
        /// Returns the open response stream, or null on any failure. A non-success status also
        /// gives null, because GetStreamAsync turns it into an exception. The caller owns the
        /// stream.
        /// </summary>
        public Stream GetStream(string url, long fileSize, Dictionary<string, string> headers)
        {
            try
            {
                // Not disposed here: disposing the client cancels the response whose stream is
                // returned, and the caller reads that stream after this returns.
                var httpClient = GetClient();

                // Headers go on the client's defaults because this client serves only this one
                // request.
                if (headers != null)
                    foreach (var entry in headers)
                        SetClientHeadersKey(httpClient, entry.Key, entry.Value);

                long bufferSize = 8192;
                // Allows one second per 8 KiB, clamped to the range 120 to 28800. For example,
                // 8388608 bytes gives 1024 s, anything under 983040 bytes gets 120 s, and from
                // 235929600 bytes on the cap applies.
                long timeoutInSeconds = fileSize / bufferSize;
                if (timeoutInSeconds < 120)
                    timeoutInSeconds = 120;
                var maxTimeoutInSeconds = 28800;
                if (timeoutInSeconds > maxTimeoutInSeconds)
                    timeoutInSeconds = maxTimeoutInSeconds;

                httpClient.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);
                var fullUrl = string.Format("https://{0}/api/{1}", Server, url);

                // Blocks on the async call.
                var contentTask = httpClient.GetStreamAsync(fullUrl);
                // Wait rethrows failures wrapped in AggregateException, and the catch below
                // handles them all.
                contentTask.Wait();

                return contentTask.Result;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "GetStream error:");
            }

            return null;
        }

        /// <summary>
        /// Returns the deserialized JSON on success. When a 4xx or 5xx body parses as a JSON error,
        /// it returns an object holding only ErrorCode. It returns null in every other case,
        /// including exceptions and non-success codes below 400.
        /// </summary>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(Dictionary<string, string> headers, Stream fileStream, string url, long fileSize)
        {
            RestResponseObject<ResponseType> resObject = null;
            var fullUrl = string.Format("https://{0}/api/{1}", Server, url);
            try
            {
                using (var client = GetClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, fullUrl);

                    long bufferSize = 8192;
                    // Uses the same timeout rule as GetStream. The client is disposed when the
                    // call ends, which works because the body is read in full before returning.
                    long timeoutInSeconds = fileSize / bufferSize;
                    if (timeoutInSeconds < 120)
                        timeoutInSeconds = 120;
                    var maxTimeoutInSeconds = 28800;
                    if (timeoutInSeconds > maxTimeoutInSeconds)
                        timeoutInSeconds = maxTimeoutInSeconds;
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    if (headers != null)
                        foreach (var entry in headers)
                            request.SetHttpRequestMessageHeadersKey(entry.Key, entry.Value);

                    #region Create Content
                    HttpContent content = null;
                    if (fileStream != null)
                    {
                        // With an upload limit set, the source is wrapped in
                        // ThrottledUploadStream. A seekable wrapper uses StreamContent; otherwise
                        // UnbufferingStreamContent gets a 4096-byte buffer and the declared
                        // fileSize.
                        if (GlobalService.GetMaximumUploadBytesPerSecond() > 0)
                        {
                            var throttledStream = new ThrottledUploadStream(fileStream);

                            if (throttledStream.CanSeek)
                            {
                                content = new StreamContent(throttledStream);
                            }
                            else
                            {
                                content = new UnbufferingStreamContent(throttledStream, 4096, fileSize);
                            }
                        }
                        else
                        {
                            content = new StreamContent(fileStream);
                        }

                        // The body goes out as octet-stream, and the Expect header is set to an
                        // empty value on the request.
                        SetHttpContentHeadersKey(content, "Content-Type", HttpContentType.CONTENT_TYPE_OCTET_STREAM);
                        request.SetHttpRequestMessageHeadersKey("Expect", "");

                        request.Content = content;
                    }
                    #endregion

                    // ResponseContentRead makes SendAsync finish only after the whole response
                    // body is buffered, so the string read below does not wait on the network.
                    Task<HttpResponseMessage> responseMessageTask = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    responseMessageTask.Wait();
                    var responseMessage = responseMessageTask.Result;

                    var stringTask = responseMessage.Content.ReadAsStringAsync();
                    stringTask.Wait();

                    // A success body that fails to parse makes DeserializeObject throw, which ends
                    // in the catch and returns null.
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        resObject = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(stringTask.Result);
                    }
                    else if ((int)responseMessage.StatusCode >= 400)
                    {
                        var errorResponse = WebExceptionHandling(responseMessage, HttpMethod.Put.ToString(), fullUrl);
                        if (errorResponse != null)
                        {
                            resObject = new RestResponseObject<ResponseType>();
                            resObject.ErrorCode = errorResponse.ErrorCode;
                            return resObject;
                        }
                        // Reached when the error body is not JSON or parses to null. The throw
                        // lands in the catch, which logs it and returns null.
                        responseMessage.EnsureSuccessStatusCode();
                    }

                    return resObject;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "PutStream Request Error:");
                // Always null here, because every assignment of resObject is followed directly by
                // a return.
                return resObject;
            }
        }
        #endregion

        /// <summary>
        /// Removes before adding because HttpHeaders.Add on an existing name appends another value
        /// instead of replacing it.
        /// </summary>
        protected void SetClientHeadersKey(HttpClient client, string key, string value)
        {
            if (client.DefaultRequestHeaders.Contains(key))
            {
                client.DefaultRequestHeaders.Remove(key);
                client.DefaultRequestHeaders.Add(key, value);
            }
            else
                client.DefaultRequestHeaders.Add(key, value);
        }

        /// <summary>
        /// Applies the same replace-or-add rule to content headers such as Content-Type.
        /// </summary>
        protected void SetHttpContentHeadersKey(HttpContent content, string key, string value)
        {
            if (content.Headers.Contains(key))
            {
                content.Headers.Remove(key);
                content.Headers.Add(key, value);
            }
            else
                content.Headers.Add(key, value);
        }

        /// <summary>
        /// Reads the error body synchronously. Only a non-empty body whose media type contains the
        /// JSON type is parsed and logged with its error code and details; otherwise the HTTP
        /// status is logged. Returns null when nothing was parsed.
        /// </summary>
        protected RestResponseObject<ErrorResponse> WebExceptionHandling(HttpResponseMessage webResponse, string method, string url)
        {
            RestResponseObject<ErrorResponse> restResponseObject = null;

            if (webResponse != null)
            {
                var dataTask = webResponse.Content.ReadAsStringAsync();
                dataTask.Wait();
                var data = dataTask.Result;

                if (!string.IsNullOrEmpty(data) && webResponse.Content.Headers.ContentType.MediaType.Contains(HttpContentType.CONTENT_TYPE_JSON))
                {
                    restResponseObject = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(data);

                    if (restResponseObject != null)
                        Log.Error("Webrequest error url: {url}, Method: {method}, Error code: {errorCode}, Error details: {details}", url, method,
                            restResponseObject.ErrorCode, restResponseObject.Content?.Details);
                }
                else
                    Log.Error("Webrequest error url: {url}, Method: {method}, Error code: {errorCode}", url, method, webResponse.StatusCode);
            }

            return restResponseObject;
        }
    }
}
