using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Extensions;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Infrastructure.Rest
{
    /// <summary>
    /// Each instance keeps its own Headers collection across calls, but the cookie container, the
    /// language override and the authorization event are static and shared by every instance.
    /// </summary>
    public abstract class RestService : WebClient
    {
        /// <summary>
        /// Created once in the static constructor and attached to each HttpWebRequest by
        /// GetWebRequest, so a login cookie set through one instance is sent by all of them;
        /// replacing it affects only requests created afterwards.
        /// </summary>
        public static CookieContainer CookieContainer;
        /// <summary>
        /// When empty, SetLanguage() falls back to the current thread's UI culture instead.
        /// </summary>
        public static string Language = "";

        /// <summary>
        /// SetAuthorizedFailure raises this with a new AutoResetEvent and then blocks in WaitOne
        /// without a timeout, so a handler must call Set on the handle or the request thread stays
        /// blocked.
        /// </summary>
        public static event Action<AutoResetEvent> AuthorizedFailure;

        protected static readonly object _lockerAuthorizedFailure = new object();

        /// <summary>
        /// SetAuthorizedFailure sets this to true just before it raises the event; nothing in this
        /// class sets it back to false.
        /// </summary>
        protected static bool NeedAuthorization = false;

        private static readonly string _endingLine = "--->--------------------";

        private static readonly string _openingLine = "+++>--------------------";

        private string _server;

        static RestService()
        {
            CookieContainer = new CookieContainer();
        }

        protected RestService(string server)
        {
            _server = server;
            // WebClient uses this Encoding to turn UploadString bodies into bytes and to decode
            // DownloadString results when the response names no charset, so JSON text is sent as
            // UTF-8.
            Encoding = Encoding.UTF8;
        }

        public static void SetLanguage(string language)
        {
            // Takes effect on the next request of any instance, because every helper calls
            // SetLanguage() inside its invoke delegate.
            Language = language;
        }

        public byte[] DownloadDataContent(string url)
        {
            // Unlike the other helpers, this sets no language header and does not reauthorize, so
            // every WebException, 401 included, reaches the caller.
            return DownloadData($"https://{Server}/api/{url}");
        }

        public ProtectedObjectDetails GetProtectedObjectByGuid(string guid)
        {
            ProtectedObjectDetails protectedObject = null;

            try
            {
                // Removes headers left on this instance by earlier calls, such as element headers,
                // before the JSON content type and language are set again.
                Headers.Clear();

                var url = "protected-objects/" + guid;

                url = url.RawUrlEncode();

                var builder = new UrlBuilder(url);
                
                url = builder.Build();

                SetHeadersKey(HttpHeaderKey.CONTENT_TYPE, HttpContentType.CONTENT_TYPE_JSON_UTF8);

                SetLanguage();

                // GetPlain already logs HTTP errors and returns null for them; the catch below
                // handles what still escapes, such as a failed request after reauthorization, and
                // turns it into null as well.
                protectedObject = GetPlain<ProtectedObjectDetails>(url);
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message, "Request Error:");
                return null;
            }

            return protectedObject;
        }

                    
        public List<ProtectedObjectDetails> GetProtectedObjectByTag(QueryStringKey containerType, string containerGuid, string tags)
        {
            // Clearing also drops any content type, and none is set again here; with no try block,
            // an exception from GetPlain's retried request reaches the caller.
            Headers.Clear();

            var builder = new UrlBuilder("protected-objects");
            
            builder.AddParam(containerType, containerGuid);
            builder.AddParam(QueryStringKey.tags, tags);

            return GetPlain<List<ProtectedObjectDetails>>(builder.Build());
        }

        public string GetString(string url)
        {
            Func<string> invoke = () =>
            {
                // Done inside the delegate so the request repeated after reauthorization carries
                // the language header again.
                SetLanguage();
                
                return DownloadString($"https://{Server}/api/{url}");
            };

            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                // A WebException with no HTTP response, such as a DNS or connection failure, skips
                // all handling and ends in String.Empty.
                var error = e.Response as HttpWebResponse;

                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        // The retry runs inside the catch block, so a second failure is not caught
                        // here and reaches the caller.
                        return invoke();
                    }
                    
                    // Other HTTP errors are logged and end in String.Empty, so a caller cannot
                    // tell them apart from an empty body.
                    WebExceptionHandling(e, "GET", url);
                }
            }
            return String.Empty;
        }

        public byte[] GetThumbnail(string url, RestoreSourceType restoreSourceType, string userGuid,
            DateTime? pointInTime)
        {
            byte[] bytes = null;

            Stream inputStream = null;

            Func<Stream> invoke = () =>
            {
                SetLanguage();

                var builder = new UrlBuilder(url);

                // A null pointInTime adds no query parameter; otherwise the time is sent as a Unix
                // timestamp string.
                if (pointInTime.HasValue)
                {
                    builder.AddParam(QueryStringKey.pointintime,
                        pointInTime.Value.DateTimeToUnixTimeStamp().ToString());
                }

                return OpenRead($"https://{Server}/api/{builder.Build()}");
            };

            try
            {
                inputStream = invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;

                if (error != null)
                {
                    // Only a 401 is retried. A 404 is passed over without logging and leaves
                    // inputStream null, so the method returns null. Every other HTTP status is
                    // logged by WebExceptionHandling and also returns null.
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        // If the retry also fails, the exception propagates.
                        inputStream = invoke();
                    }
                    else if (error.StatusCode != HttpStatusCode.NotFound)
                    {
                        WebExceptionHandling(e, "GET", url);
                    }
                }
            }

            var outputStream = new MemoryStream();

            if (inputStream != null)
            {
                // The using block disposes the network stream once its contents are copied into
                // memory.
                using (inputStream)
                    inputStream.CopyTo(outputStream);

                // Copies the buffer into an array of exactly the received length: a 2,048-byte
                // thumbnail gives a 2,048-byte array, read from position 0 after the seek.
                bytes = new byte[outputStream.Length];
                outputStream.Seek(0, SeekOrigin.Begin);
                outputStream.Read(bytes, 0, (int) outputStream.Length);
            }

            // Null when no stream was opened, meaning a 404, another HTTP error or a failure with
            // no HTTP response.
            return bytes;
        }

        public ProtectedObjectDetails PatchProtectedObject<TRequest>(string guid, TRequest request)
        {
            Headers.Clear();

            var url = "protected-objects/" + guid;

            // The URL is built once, outside the delegate, so the retry sends the request to the
            // same address.
            url = url.RawUrlEncode();

            var builder = new UrlBuilder(url);
            
            url = builder.Build();
            
            Func<ProtectedObjectDetails> invoke = () =>
            {
                SetHeadersKey("content-type", "application/json; charset=utf-8");
                
                SetLanguage();

                // The request object is serialized inside the delegate, so the retry serializes it
                // again rather than reusing an earlier body.
                string body = JsonConvert.SerializeObject(request);
                
                string response = UploadString($"https://{Server}/api/{url}", "PATCH", body);

                return JsonConvert.DeserializeObject<ProtectedObjectDetails>(response);
            };

            ProtectedObjectDetails protectedObject = null;
            
            try
            {
                protectedObject = invoke();
            }
            catch (WebException e)
            {
                // A WebException without an HTTP response skips both branches and leaves
                // protectedObject null.
                var error = e.Response as HttpWebResponse;
                
                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        // A failure of this retry is thrown from inside the catch block, so the
                        // general catch below does not handle it and the caller receives it.
                        protectedObject = invoke();
                    }
                    else
                    {
                        WebExceptionHandling(e,"PATCH", url);
                        
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures that are not WebExceptions, such as a response that is not valid
                // JSON for ProtectedObjectDetails.
                Log.Debug(e, "Request Error:");
                
                return null;
            }

            return protectedObject;
        }

        protected RestResponseObject<TResponse> Delete<TRequestBody, TResponse>(string url, TRequestBody requestBody)
        {
            try
            {
                Func<RestResponseObject<TResponse>> invoke = () =>
                {
                    SetHeadersKey("content-type", "application/json; charset=utf-8");

                    SetLanguage();

                    // Goes through the GetWebRequest override, so this hand-built request carries
                    // the shared cookies like WebClient's own calls.
                    var webRequest = GetWebRequest(new Uri($"https://{Server}/api/{url}"));

                    webRequest.Method = "DELETE";

                    byte[] bytes;

                    // GetResponse throws a WebException for an error status. Here that lands in
                    // the general catch and returns null, so an HTTP 401 is never retried: only an
                    // Unauthorized code in a successful body leads to reauthorization.
                    using (Stream inputStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream())
                    {
                        using (var outputStream = new MemoryStream())
                        {
                            // With no response stream, bytes ends up empty; Json.NET returns null
                            // for an empty string, so the method then returns null.
                            inputStream?.CopyTo(outputStream);

                            outputStream.Seek(0, SeekOrigin.Begin);

                            bytes = new byte[outputStream.Length];

                            outputStream.Read(bytes, 0, (int) outputStream.Length);
                        }
                    }

                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(Encoding.UTF8.GetString(bytes));
                };

                RestResponseObject<TResponse> r = invoke();

                if (r != null)
                {
                    if (r.ErrorCode == KodoErrorCodes.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        // This retry runs inside the try block, so its failures are logged by the
                        // catch below and give null.
                        return invoke();
                    }

                    if (r.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                    {
                        // A device registered for another user is only logged; the response, with
                        // its error code, still goes back to the caller.
                        Log.Error("Device registered for other user.");
                    }
                }

                return r;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");
                return null;
            }
        }

        protected RestResponseObject<ErrorResponse> DeleteNullResponseStreamError(string url)
        {
            Func<RestResponseObject<ErrorResponse>> invoke = () =>
            {
                SetLanguage();

                var webRequest = GetWebRequest(new Uri($"https://{Server}/api/{url}"));

                // Declares an empty request body explicitly; this variant sets no content type.
                webRequest.ContentLength = 0;

                webRequest.Method = "DELETE";

                byte[] bytes;

                using (Stream inputStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream())
                {
                    using (var outputStream = new MemoryStream())
                    {
                        inputStream?.CopyTo(outputStream);

                        outputStream.Seek(0, SeekOrigin.Begin);

                        bytes = new byte[outputStream.Length];

                        outputStream.Read(bytes, 0, (int) outputStream.Length);
                    }
                }

                return JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(Encoding.UTF8.GetString(bytes));
            };


            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;
                
                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        // A failure of this retry is thrown from the catch block and reaches the
                        // caller.
                        return invoke();
                    }
                    
                    // Returns the server's error body when it is JSON, or null otherwise.
                    return WebExceptionHandling(e,"DELETE", url);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Request Error:");
                
                return new RestResponseObject<ErrorResponse>()
                {
                    ErrorCode = KodoErrorCodes.Other
                };
            }

            // Reached only for a WebException with no HTTP response, such as a timeout or
            // connection failure.
            return null;
        }

        protected RestResponseObject<TResponse> DeleteWithErrorResponse<TResponse>(string url)
        {
            Func<RestResponseObject<TResponse>> invoke = () =>
            {
                SetHeadersKey("content-type", "application/json; charset=utf-8");

                SetLanguage();

                var webRequest = GetWebRequest(new Uri($"https://{Server}/api/{url}"));

                webRequest.Method = "DELETE";

                webRequest.ContentLength = 0;

                byte[] bytes;

                using (Stream inputStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream())
                {
                    using (var outputStream = new MemoryStream())
                    {
                        inputStream?.CopyTo(outputStream);

                        outputStream.Seek(0, SeekOrigin.Begin);

                        bytes = new byte[outputStream.Length];

                        outputStream.Read(bytes, 0, (int) outputStream.Length);
                    }
                }

                return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(Encoding.UTF8.GetString(bytes));
            };

            try
            {
                RestResponseObject<TResponse> result = invoke();

                if (result != null)
                {
                    if (result.ErrorCode == KodoErrorCodes.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        // Runs inside the try block, so a WebException from this retry goes to the
                        // handler below; a 401 there leads to one more reauthorization and
                        // request.
                        return invoke();
                    }

                    if (result.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                    {
                        Log.Error("Device registered for other user.");
                    }
                }

                return result;
            }
            catch (WebException ex)
            {
                // Only ProtocolError, meaning the server answered with an error status, is
                // handled; timeouts and connection failures end in null at the bottom.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var resp = ex.Response as HttpWebResponse;

                    if (resp != null)
                    {
                        if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            SetAuthorizedFailure();

                            // A failure of this retry is thrown from the catch block and reaches
                            // the caller.
                            return invoke();
                        }

                        // The error body is parsed as the caller's response type with no
                        // content-type check; a body that is not JSON makes the deserializer
                        // throw, and that exception leaves the method.
                        return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(
                            new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");

                return new RestResponseObject<TResponse>()
                {
                    ErrorCode = KodoErrorCodes.Other
                };
            }

            // Reached for WebExceptions that are not ProtocolError, or that have no HTTP response.
            return null;
        }

        protected RestResponseObject<TResponse> DeleteWithNullResponse<TResponse>(string url)
        {
            // No content type or content length is set. Every exception, including an HTTP error
            // status from GetResponse, becomes ErrorCode Other, so callers never see the server's
            // own error code for a failed status.
            try
            {
                Func<RestResponseObject<TResponse>> invoke = () =>
                {
                    SetLanguage();

                    var webRequest = GetWebRequest(new Uri($"https://{Server}/api/{url}"));
                        
                    webRequest.Method = "DELETE";
                        
                    byte[] bytes;
                        
                    using (Stream inputStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream())
                    {
                        using (var outputStream = new MemoryStream())
                        {
                            inputStream?.CopyTo(outputStream);

                            outputStream.Seek(0, SeekOrigin.Begin);

                            bytes = new byte[outputStream.Length];

                            outputStream.Read(bytes, 0, (int) outputStream.Length);
                        }
                    }

                    return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(Encoding.UTF8.GetString(bytes));
                };

                RestResponseObject<TResponse> result = invoke();

                if (result != null)
                {
                    if (result.ErrorCode == KodoErrorCodes.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        return invoke();
                    }

                    if (result.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                    {
                        Log.Error("Device registered for other user.");
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");
                
                return new RestResponseObject<TResponse>()
                {
                    ErrorCode = KodoErrorCodes.Other
                };
            }
        }

        /// <summary>
        /// Extremely important method, invoking GET method with empty body
        /// </summary>
        protected RestResponseObject<TResponse> Get<TResponse>(string url)
        {
            Func<RestResponseObject<TResponse>> invoke = () =>
            {
                SetLanguage();

                string response = DownloadString($"https://{Server}/api/{url}");

                // An empty body gives null rather than an exception.
                if (string.IsNullOrEmpty(response))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(response);
            };

            // Only WebException is caught here, so a body that is not valid JSON for the response
            // type throws to the caller.
            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;
                
                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        return invoke();
                    }

                    // Other HTTP errors are logged and end in null; a WebException with no HTTP
                    // response also ends in null, without logging.
                    WebExceptionHandling(e, "GET", url);
                }
            }

            return null;
        }

        protected TResponse GetPlain<TResponse>(string url)
        {
            Func<TResponse> invoke = () =>
            {
                SetLanguage();

                string response = DownloadString($"https://{Server}/api/{url}");

                if (string.IsNullOrEmpty(response))
                {
                    Log.Error("Error: empty response from {url}", url);

                    // Throwing turns an empty body into an exception that the general catch below
                    // logs, so the caller gets the default value.
                    throw new NullReferenceException($"empty response from {url}");
                }

                return JsonConvert.DeserializeObject<TResponse>(response);
            };

            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;
                
                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        return invoke();
                    }
                    
                    WebExceptionHandling(e, "GET", url);
                }
            }
            catch (Exception ex)
            {
                // Also covers bodies that fail to deserialize. Only the message is logged, not the
                // stack trace.
                Log.Error("Get plain throw exception: " + ex.Message);
            }

            // For a reference type this is null, and for a value type it is its zero value, so
            // callers cannot tell a failure from a real zero or false.
            return default(TResponse);
        }

        protected Stream GetStream(string url)
        {
            Func<Stream> invoke = () =>
            {
                SetLanguage();

                // The stream returned by OpenRead is still open; the caller owns it and must
                // dispose it to release the connection.
                return OpenRead($"https://{Server}/api/{url}");
            };

            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;
                
                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();
                        
                        return invoke();
                    }
                    
                    WebExceptionHandling(e, "GET", url);
                }
            }

            // Null after any handled error, so callers must check before reading.
            return null;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            
            // Only HTTP requests get the cookie container; any other kind of WebRequest is
            // returned unchanged.
            if (request is HttpWebRequest hwr)
            {
                hwr.CookieContainer = CookieContainer;
            }

            return request;
        }

        protected RestResponseObject<TResponse> Post<TRequestBody, TResponse>(string url, TRequestBody requestBody)
        {
            // A null content type makes SendRequest send the body as JSON with the JSON content
            // type.
            return SendRequest<TRequestBody, TResponse>(url, requestBody, "POST", null);
        }

        protected IRestResponseObject Post(string url, object requestBody)
        {
            return SendRequest<object, object>(url, requestBody, "POST", null);
        }

        protected TResponse PostBasic<TRequest, TResponse>(string url, TRequest request)
        {
            // Unlike SendRequest, the response is parsed straight into TResponse without the
            // RestResponseObject wrapper, so only an HTTP 401 can trigger reauthorization.
            Func<TResponse> invoke = () =>
            {
                SetHeadersKey("content-type", "application/json; charset=utf-8");

                SetLanguage();

                string result = string.Empty;

                string body = JsonConvert.SerializeObject(request);

                result = UploadString($"https://{Server}/api/{url}", "POST", body);

                if (string.IsNullOrEmpty(result))
                {
                    // An empty response body gives the default value, the same value a logged HTTP
                    // error returns below.
                    return default(TResponse);
                }

                return JsonConvert.DeserializeObject<TResponse>(result);
            };

            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;

                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        // A failure of this retry is thrown from the catch block and reaches the
                        // caller.
                        return invoke();
                    }
                    
                    WebExceptionHandling(e, "POST", url);
                }
            }
            // Also reached for a WebException with no HTTP response, which is not logged.
            return default(TResponse);
        }

        protected RestResponseObject<TResponse> POSTWithNullResponse<TResponse>(string url)
        {
            try
            {
                // Sends a POST with no body and no content type, and follows the same flow as
                // DeleteWithNullResponse: only an Unauthorized code in a successful body is
                // retried, and every exception becomes ErrorCode Other.
                Func<RestResponseObject<TResponse>> invoke = () =>
                {
                    SetLanguage();

                    var webRequest = GetWebRequest(new Uri($"https://{Server}/api/{url}"));

                    webRequest.Method = "POST";

                    byte[] bytes;

                    using (Stream inputStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream())
                    {
                        using (var outputStream = new MemoryStream())
                        {
                            inputStream?.CopyTo(outputStream);

                            outputStream.Seek(0, SeekOrigin.Begin);

                            bytes = new byte[outputStream.Length];

                            outputStream.Read(bytes, 0, (int)outputStream.Length);
                        }
                    }

                    return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(Encoding.UTF8.GetString(bytes));
                };

                RestResponseObject<TResponse> result = invoke();

                if (result != null)
                {
                    if (result.ErrorCode == KodoErrorCodes.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        return invoke();
                    }

                    if (result.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                    {
                        Log.Error("Device registered for other user.");
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");

                return new RestResponseObject<TResponse>()
                {
                    ErrorCode = KodoErrorCodes.Other
                };
            }
        }

        protected void PrintRestInfoInDebug(string method, string url)
        {
        }

        protected IRestResponseObject Put(string url, object requestBody, string contentType)
        {
            // A contentType of exactly "application/octet-stream" makes SendRequest send the
            // body's ToString() text instead of JSON.
            return SendRequest<object, object>(url, requestBody, "PUT", contentType);
        }

        protected TResponse PUTBasic<TRequest, TResponse>(string url, TRequest request)
        {
            // Mirrors PostBasic with PUT: the response is parsed into TResponse directly, and both
            // an empty body and a logged HTTP error give the default value.
            Func<TResponse> invoke = () =>
            {
                SetHeadersKey("content-type", "application/json; charset=utf-8");

                SetLanguage();

                string result = string.Empty;

                string body = JsonConvert.SerializeObject(request);

                result = UploadString($"https://{Server}/api/{url}", "PUT", body);

                if (string.IsNullOrEmpty(result))
                {
                    return default(TResponse);
                }

                return JsonConvert.DeserializeObject<TResponse>(result);
            };

            try
            {
                return invoke();
            }
            catch (WebException ex)
            {
                var error = ex.Response as HttpWebResponse;

                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        return invoke();
                    }
                    
                    WebExceptionHandling(ex, "PUT", url);
                }
            }

            return default(TResponse);
        }

        protected RestResponseObject<TResponse> PutBytes<TResponse>(byte[] input, string url)
        {
            try
            {
                Func<RestResponseObject<TResponse>> invoke = () =>
                {
                    SetLanguage();

                    SetHeadersKey("content-type", "application/octet-stream; charset=utf-8");

                    // UploadData sends the bytes unchanged; the response bytes are decoded as
                    // UTF-8 whatever charset they declare.
                    byte[] response = UploadData($"https://{Server}/api/{url}", "PUT", input);

                    return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(Encoding.UTF8.GetString(response));
                };

                RestResponseObject<TResponse> result = invoke();

                // An empty response deserializes to null, so this check throws a
                // NullReferenceException that the general catch turns into null.
                if (result.ErrorCode == KodoErrorCodes.Unauthorized)
                {
                    SetAuthorizedFailure();

                    // This retry is inside the try block, so its WebException is logged below and
                    // gives null.
                    return invoke();
                }

                if (result.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                {
                    Log.Error("Device registered for other user.");
                }

                return result;
            }
            catch (WebException ex)
            {
                // An HTTP 401 status is not retried here; it is logged like any other error, and
                // null is returned.
                WebExceptionHandling(ex, "PUT", url);

                return null;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");

                return null;
            }
        }

        protected RestResponseObject<TResponse> PutStream<TResponse>(Stream inputStream, string url)
        {
            try
            {
                SetLanguage();

                var rsp = new RestResponseObject<TResponse>();

                using (var outputStream = new MemoryStream())
                {
                    // The whole input is buffered in memory before upload; a null input uploads an
                    // empty array.
                    inputStream?.CopyTo(outputStream);

                    // PutBytes catches its own exceptions, so a failed upload comes back as null
                    // rather than as an exception.
                    rsp = PutBytes<TResponse>(outputStream.ToArray(), url);
                }

                // The input stream is closed after a successful copy, so callers must not use it
                // afterwards.
                if (inputStream != null)
                {
                    inputStream.Close();
                    inputStream.Dispose();
                }

                return rsp;
            }
            catch (WebException ex)
            {
                // Only a WebException raised while copying the input gets here; it is logged and
                // rethrown. Other copy failures propagate unlogged, and in both cases the input is
                // not closed by this method.
                WebExceptionHandling(ex, "PUT", url);

                throw;
            }
        }

        protected RestResponseObject<ErrorResponse> PutWithErrorResponse<TRequest>(string url, TRequest request)
        {
            Func<RestResponseObject<ErrorResponse>> invoke = () =>
            {
                SetHeadersKey("content-type", "application/json; charset=utf-8");

                SetLanguage();

                string result = string.Empty;

                string body = JsonConvert.SerializeObject(request);

                result = UploadString($"https://{Server}/api/{url}", "PUT", body);

                if (string.IsNullOrEmpty(result))
                {
                    // An empty body means success with nothing to report, shown as null.
                    return null;
                }

                return JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(result);
            };

            try
            {
                return invoke();
            }
            catch (WebException e)
            {
                var error = e.Response as HttpWebResponse;

                if (error != null)
                {
                    if (error.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetAuthorizedFailure();

                        return invoke();
                    }

                    // WebExceptionHandling reads the response stream to the end, which cannot be
                    // read again, and returns the error body parsed when it is JSON; any other body
                    // is still an error.
                    return WebExceptionHandling(e, "PUT", url) ??
                        new RestResponseObject<ErrorResponse>() { ErrorCode = KodoErrorCodes.Other };
                }
            }

            // Reached for a WebException with no HTTP response. Exceptions of other types, such as
            // a body that is not valid JSON, are not caught in this method.
            return null;
        }

        protected RestResponseObject<TResponse> SendRequest<TRequestBody, TResponse>(string url, TRequestBody requestBody, string method, string contentType)
        {
            try
            {
                Func<RestResponseObject<TResponse>> invoke = () =>
                {
                    // A given content type gets "; charset=utf-8" appended: "text/plain" becomes
                    // "text/plain; charset=utf-8", while null or empty gives the JSON content
                    // type.
                    if (string.IsNullOrEmpty(contentType))
                    {
                        SetHeadersKey("content-type", "application/json; charset=utf-8");
                    }
                    else
                    {
                        SetHeadersKey("content-type", contentType + "; charset=utf-8");
                    }

                    SetLanguage();

                    string response = string.Empty;

                    // The match is exact and case-sensitive; "Application/Octet-Stream" would make
                    // the body be serialized as JSON instead.
                    if (!string.IsNullOrEmpty(contentType) && contentType.Equals("application/octet-stream"))
                    {
                        response = UploadString($"https://{Server}/api/{url}", method, requestBody.ToString());
                    }
                    else
                    {
                        string json = JsonConvert.SerializeObject(requestBody);

                        response = UploadString($"https://{Server}/api/{url}", method, json);
                    }

                    if (string.IsNullOrEmpty(response))
                    {
                        // The null returned here makes the ErrorCode check below throw a
                        // NullReferenceException, which the general catch turns into null.
                        return null;
                    }

                    return JsonConvert.DeserializeObject<RestResponseObject<TResponse>>(response);
                };

                RestResponseObject<TResponse> result = invoke();

                if (result.ErrorCode == KodoErrorCodes.Unauthorized)
                {
                    SetAuthorizedFailure();

                    // This retry is inside the try block, so its failures are logged by the
                    // catches below and give null.
                    return invoke();
                }

                if (result.ErrorCode == KodoErrorCodes.DeviceRegisteredForOtherUser)
                {
                    Log.Error("Device registered for other user.");
                }

                return result;
            }
            catch (WebException ex)
            {
                // An HTTP 401 status is logged here and not retried; only an Unauthorized code
                // inside a parsed body causes reauthorization.
                WebExceptionHandling(ex, method, url);

                return null;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Request Error:");

                return null;
            }
        }

        protected void SetAuthorizedFailure()
        {
            var handle = new AutoResetEvent(false);

            // Keeps a reference to the current Headers collection so it can be put back after the
            // handlers run.
            var headers = Headers;

            // With no subscribers, the method returns at once and the caller retries with the same
            // session.
            if (AuthorizedFailure != null)
            {
                NeedAuthorization = true;

                AuthorizedFailure(handle);

                // Each call creates its own handle, so concurrent failures on different threads
                // each wait for their own signal.
                handle.WaitOne();

                // Puts back the collection captured above, so the retry uses this instance's
                // headers even if Headers was reassigned in the meantime.
                Headers = headers;
            }
        }

        /// <summary>
        /// ModificationTime here is the element's LastWriteTime as the server sent it, in Unix
        /// seconds; a null LastWriteTime gives 0.
        /// </summary>
        protected void SetElementHeaders(Element el, TallatixOperation operation)
        {
            SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, el.ElementSize.ToString());

            SetHeadersKey(HttpHeaderKey.TALLATIX_DISPLAY_NAME, el.DisplayName.RawUrlEncode());
            
            SetHeadersKey(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, el.LastWriteTime.GetValueOrDefault().ToString());

            // The operation is sent as the name of the enum member, as produced by ToString().
            SetHeadersKey(HttpHeaderKey.TALLATIX_OPERATION, operation.ToString());
        }

        protected void SetHeadersKey(string key, string value)
        {
            // LINQ Contains compares keys with exact case, so Set replaces only a key already
            // stored with the same spelling.
            if (Headers.AllKeys.Contains(key))
            {
                Headers.Set(key, value);
            }
            else
            {
                Headers.Add(key, value);
            }
        }

        protected void SetLanguage()
        {
            var lang = "";
            
            if (!string.IsNullOrEmpty(Language))
            {
                lang = Language;
            }
            else
            {
                lang = Thread.CurrentThread.CurrentUICulture.Name;
            }

            // Only these two cultures set the header, compared without regard to case: a Language
            // of "" with UI culture "pl-pl" sends POLISH. Any other culture, such as "en-US", sets
            // nothing and leaves an earlier value in place unless Headers was cleared.
            if (lang.Equals("pl-PL", StringComparison.InvariantCultureIgnoreCase))
            {
                SetHeadersKey(HttpHeaderKey.TALLATIX_LANGUAGE, "POLISH");
            }

            if (lang.Equals("cs-CZ", StringComparison.InvariantCultureIgnoreCase))
            {
                SetHeadersKey(HttpHeaderKey.TALLATIX_LANGUAGE, "CZECH");
            }
        }

        protected void SetRestoreObjectHeaders(RestoreObject file, TallatixOperation operation)
        {
            SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, file.Size.ToString());

            SetHeadersKey(HttpHeaderKey.TALLATIX_DISPLAY_NAME, file.Ll.RawUrlEncode());
            
            // BackupDate is converted to Unix seconds here, while SetElementHeaders sends
            // LastWriteTime as it already is.
            SetHeadersKey(HttpHeaderKey.TALLATIX_MODIFICATION_TIME,
                file.BackupDate.DateTimeToUnixTimeStamp().ToString());

            SetHeadersKey(HttpHeaderKey.TALLATIX_OPERATION, operation.ToString());
        }

        protected RestResponseObject<ErrorResponse> WebResponseErrorHandling(
            HttpWebResponse webResponse, string method, string url)
        {
            // Works like WebExceptionHandling but starts from the response itself; a null response
            // returns null without logging.
            RestResponseObject<ErrorResponse> errorData = null;

            if (webResponse != null)
            {
                string errorContent = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();

                // A substring check, so "application/json; charset=utf-8" also counts as JSON.
                if (webResponse.ContentType.Contains("application/json"))
                {
                    errorData = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(errorContent);
                    
                    // A JSON body that parses to null, such as the literal null, is neither logged
                    // nor reported.
                    if (errorData != null)
                    {
                        Log.Error(
                            "Webrequest error url: {url}, Method: {method}, Error code: {code}, Error details: {details}",
                            url, method, errorData.ErrorCode, errorData.Content?.Details);
                    }
                }
                else
                {
                    Log.Error("Webrequest error url: {url}, Method: {method}, Error code: {code}", url, method,
                        webResponse.StatusCode);
                }
            }

            return errorData;
        }


        /// <summary>
        /// Reads the whole error body, logs it with the exception, and returns the parsed error
        /// only when the response is JSON; otherwise it logs the status code and returns null.
        /// Because the body is consumed here, callers cannot read it again.
        /// </summary>
        protected RestResponseObject<ErrorResponse> WebExceptionHandling(WebException webException, string method,
            string url)
        {
            RestResponseObject<ErrorResponse> errorData = null;

            var error = webException.Response as HttpWebResponse;

            // The error body is read only when there is an HTTP response; other cases skip reading
            // it.
            if (error != null && webException.Response != null)
            {
                string errorContent = new StreamReader(error.GetResponseStream()).ReadToEnd();

                if (error.ContentType.Contains("application/json"))
                {
                    errorData = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(errorContent);

                    if (errorData != null)
                    {
                        Log.Error(webException,
                            "Webrequest error url: {url}, Method: {method}, Error code: {code}, Error details: {details}",
                            url, method, errorData.ErrorCode, errorData.Content?.Details);
                    }
                }
                else
                {
                    Log.Error(webException, "Webrequest error url: {url}, Method: {method}, Error code: {code}", url,
                        method, error.StatusCode);
                }
            }
            else
            {
                // A WebException with no HTTP response, such as a timeout or DNS failure, logs
                // only the URL and method and returns null.
                Log.Error(webException, "Webrequest error url: " + url + ", Method: " + method);
            }

            return errorData;
        }

        protected string Server
        {
            get { return _server; }
            // The delegates read Server each time they run, so a host change made between the
            // first attempt and the retry sends the retry to the new host.
            set { _server = value; }
        }
        
    }
}
