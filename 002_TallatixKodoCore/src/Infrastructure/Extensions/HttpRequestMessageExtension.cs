/*
 * Prepares an HttpRequestMessage: headers are replaced rather than duplicated, an object becomes a
 * UTF-8 JSON body, a language header follows the thread's UI culture, and a per-request timeout is
 * kept in the request's Properties bag. SetTimeout and SetTimeoutInSeconds write that one entry
 * and GetTimeout reads it back, so all three must use the same key.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Services.Remote.Handlers;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Extensions
{
    public static class HttpRequestMessageExtension
    {
        /// <summary>
        /// Property-bag key shared by both timeout setters and by GetTimeout.
        /// </summary>
        private static string TimeoutPropertyKey = "RequestTimeout";

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            object value = null;
            // A stored null from SetTimeout(null) fails the type test and comes back as null, the
            // same as having no entry at all.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) && value is TimeSpan)
            {
                return (TimeSpan)value;
            }

            return null;
        }


        /// <summary>
        /// A null dictionary is ignored, and each pair goes through
        /// SetHttpRequestMessageHeadersKey, so it replaces rather than appends.
        /// </summary>
        public static void SetHeaders(this HttpRequestMessage request, Dictionary<string, string> headers)
        {

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.SetHttpRequestMessageHeadersKey(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// Removing first keeps one value per name. Add still validates the name, so a content
        /// header such as Content-Type throws here and has to be set on HttpContent instead.
        /// </summary>
        public static void SetHttpRequestMessageHeadersKey(this HttpRequestMessage request, string key, string value)
        {
            if (request.Headers.Contains(key))
            {
                request.Headers.Remove(key);
                request.Headers.Add(key, value);
            }else
            {
                request.Headers.Add(key, value);
            }
        }

        /// <summary>
        /// Json as the request will be set.
        /// </summary>
        public static void SetJsonBody<RequestType>(this HttpRequestMessage request, RequestType requestBody)
        {
            // A null body leaves any existing Content untouched. Otherwise the resulting
            // Content-Type is application/json with a utf-8 charset.
            if (requestBody != null)
            {
                var bodyJsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(requestBody);
                request.Content = new StringContent(bodyJsonContent, Encoding.UTF8, "application/json");
            }
        }


        public static void SetLanguage(this HttpRequestMessage request)
        {
            // Only pl-PL and cs-CZ set the header, and any other culture leaves it as it was. The
            // culture is read from the calling thread, so the method must run on the thread whose
            // UI culture counts.
            string language = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            if (language.Equals("pl-PL", StringComparison.InvariantCultureIgnoreCase))
            {
                request.SetHttpRequestMessageHeadersKey(Tallatix.Kodo.Core.Services.Remote.HttpHeaderKey.TALLATIX_LANGUAGE,"POLISH");
            }
            if (language.Equals("cs-CZ", StringComparison.InvariantCultureIgnoreCase))
            {
                request.SetHttpRequestMessageHeadersKey(Tallatix.Kodo.Core.Services.Remote.HttpHeaderKey.TALLATIX_LANGUAGE, "CZECH");
            }
        }


        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            request.Properties[TimeoutPropertyKey] = timeout;
        }


        /// <summary>
        /// rest api timeout 
        /// </summary>
        /// <param name="request"></param>
        /// <param name="secondsOfTimeout"> timeout duration in seconds, -1 == infinite (not recommended)</param>
        public static void SetTimeoutInSeconds(this HttpRequestMessage request, int secondsOfTimeout)
        {
            // Maps seconds to a stored TimeSpan: -1 gives the infinite span and 0 gives
            // TimeoutHandler.DefaultTimeoutInSeconds. Any other value is taken as is, so 30 stores
            // thirty seconds and -5 stores minus five seconds.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            else if (secondsOfTimeout == -1) //infinite timeout
                request.Properties[TimeoutPropertyKey] = System.Threading.Timeout.InfiniteTimeSpan;
            else if (secondsOfTimeout == 0) //default value
            {
                request.Properties[TimeoutPropertyKey] = TimeSpan.FromSeconds(TimeoutHandler.DefaultTimeoutInSeconds);
            }
            else
                request.Properties[TimeoutPropertyKey] = TimeSpan.FromSeconds(secondsOfTimeout);
        }
    }
}
