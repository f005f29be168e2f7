/*
 * Builds a query string from a dictionary: both overloads write key=value pairs joined by '&' in
 * the dictionary's enumeration order and prefix '?'. The QueryStringKey overload gets each name
 * from KeyToString. A null or empty dictionary gives the empty string, without '?'.
 */
using System.Collections.Generic;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class QueryStringExtenstion
    {
        /// <summary>
        /// The counter marks the last entry so no trailing '&amp;' is written; entries a=1 and b=2
        /// give "?a=1&amp;b=2". Keys and values go in without URL encoding.
        /// </summary>
        public static string ToQueryString(this Dictionary<QueryStringKey, string> values)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder();
            int valuesCounter = 0;
            bool isLastValue = false;

            foreach (QueryStringKey key in values.Keys)
            {
                if (valuesCounter == values.Count - 1)
                {
                    isLastValue = true;
                }

                if (isLastValue)
                {
                    stringBuilder.AppendFormat("{0}={1}", KeyToString(key), values[key]);
                }
                else
                {
                    stringBuilder.AppendFormat("{0}={1}&", KeyToString(key), values[key]);
                }
                
                valuesCounter++;
            }

            stringBuilder.Insert(0, "?");

            return stringBuilder.ToString();
        }
        public static string ToQueryString(this Dictionary<string, string> values)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder();
            int valuesCounter = 0;
            bool isLastValue = false;

            foreach (string key in values.Keys)
            {
                if (valuesCounter == values.Count - 1)
                {
                    isLastValue = true;
                }

                if (isLastValue)
                {
                    stringBuilder.AppendFormat("{0}={1}", key, values[key]);
                }
                else
                {
                    stringBuilder.AppendFormat("{0}={1}&", key, values[key]);
                }

                valuesCounter++;
            }

            stringBuilder.Insert(0, "?");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// The parameter name is the key's ToString text, so changing that text changes the name
        /// sent.
        /// </summary>
        private static string KeyToString(QueryStringKey key)
        {
            return key.ToString();
        }
    }
}
