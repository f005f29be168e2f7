/*
 * Rewrites the query string of one URL. AddParam and RemoveParam only record changes. Build parses
 * the query already in the address, merges the added values over it, drops removed keys, and
 * appends the result to the part before the "?". Parsing is also what stores that part in _rawUrl,
 * so Build must parse before it formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class UrlBuilder
    {
        Dictionary<string, string> _params;
        List<string> _paramsToRemove;
        string _rawUrl;
        string _url;

        public UrlBuilder(string url)
        {
            _url = url;
            _params = new Dictionary<string, string>();
            _paramsToRemove = new List<string>();
        }

        public void AddParam(QueryStringKey key, string value)
        {
            var keyStr = KeyToString(key);
            // Dictionary.Add throws if the same key is added twice.
            _params.Add(keyStr, value);
        }

        public string Build()
        {
            var query = new Dictionary<string, string>();
            // A key that is already in the address takes the value added here.
            query = ParseQueryString(_url).Where(pair => !_params.ContainsKey(pair.Key)).Union(_params)
                    .ToDictionary(k => k.Key, v => v.Value);

            // Removals run after the merge, so a key that is both added and removed is left out.
            foreach (var p in _paramsToRemove)
            {
                query.Remove(p);
            }

            return String.Format("{0}{1}", _rawUrl, query.ToQueryString());
        }

        public Dictionary<string, string> ParseQueryString(string url)
        {
            var dict = new Dictionary<string, string>();
            var simplePath = url;
            string parameters;

            if (TryGetParameterString(simplePath, out parameters) == false) return dict;

            // Values are stored as written, without URL decoding.
            var vps = Regex.Split(parameters, "&");
            foreach (var vp in vps)
            {
                AddPairFrom(dict, vp);
            }
            return dict;
        }

        public void RemoveParam(QueryStringKey key)
        {
            var keyStr = KeyToString(key);
            _paramsToRemove.Add(keyStr);
        }

        /// <summary>
        /// Example: a=1 gives a → 1, and a alone gives a → empty. A later pair with the same key
        /// overwrites an earlier one.
        /// </summary>
        private void AddPairFrom(Dictionary<string, string> toReturn, string vp)
        {
            var pair = Regex.Split(vp, "=");
            if (pair.Length == 2)
            {
                toReturn[pair[0]] = pair[1];
            }
            else
            {
                toReturn[pair[0]] = String.Empty;
            }
        }

        private string KeyToString(QueryStringKey key)
        {
            return key.ToString();
        }

        private bool TryGetParameterString(string simplePath, out string parameters)
        {
            int index = simplePath.IndexOf('?');
            if (index < 0)
            {
                _rawUrl = simplePath;
                parameters = null;
                return false;
            }

            if (index >= simplePath.Length - 1)
            {
                parameters = null;
                return false;
            }

            _rawUrl = simplePath.Substring(0, index);
            parameters = simplePath.Substring(index + 1);
            return true;
        }

    }
}
