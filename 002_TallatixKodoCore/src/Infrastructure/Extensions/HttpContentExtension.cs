/*
 * Sets headers on HttpContent by replacing any existing value for a name instead of adding a
 * second one. The dictionary form applies each pair through SetHeader and ignores a null
 * dictionary.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Tallatix.Kodo.Core.Infrastructure.Extensions
{
    public static class HttpContentExtension
    {
        public static void SetHeader(this HttpContent content, string key, string value)
        {
            // Header names match case-insensitively, so dictionary keys "x-a" and "X-A" leave only
            // the value applied last.
            if (content.Headers.Contains(key))
            {
                content.Headers.Remove(key);
                content.Headers.Add(key, value);
            }
            else
            {
                content.Headers.Add(key, value);
            }
        }

        public static void SetHeaders(this HttpContent content, Dictionary<string, string> headers)
        {

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    content.SetHeader(header.Key, header.Value);
                }
            }
        }
    }
}
