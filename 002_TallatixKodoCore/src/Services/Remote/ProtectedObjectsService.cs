/*
 * Calls the protected-objects routes: one lists an object's versions and one runs a paged search.
 * URLs are joined from the constant segments, so guid abc gives protected-objects/abc/versions.
 * The versions call blocks on the asynchronous client, and the search call builds its query string
 * with UrlBuilder before posting the body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Dto;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class ProtectedObjectsService : KodoHttpRestClient, IProtectedObjectsService
    {
        public ProtectedObjectsService(string server) : base(server)
        {
        }

        private const string Controller = "protected-objects";
        private const string Separator = "/";
        private const string Versions = "versions";
        private const string Search = "search";

        /// <summary>
        /// Blocks through Result, so a failed request surfaces as an AggregateException wrapping
        /// the real error. The guid is joined into the path without escaping.
        /// </summary>
        public List<ProtectedObjectVersionDetails> GetProtectedObjectVersions(string guid)
        {
            var url = Controller + Separator + guid + Separator + Versions;
            return SendAsync<List<ProtectedObjectVersionDetails>, object>(url, HttpMethod.Get, null, null, false, true).Result;
        }

        /// <summary>
        /// Example: size 30, page 2, fields [name, size] and a null sortBy add size=30, page=2 and
        /// fields=name,size to protected-objects/search. A blank sortBy is left out.
        /// </summary>
        public KodoCollection<ProtectedObjectDetailsSearchResponse> SearchProtectedObject(
            ProtectedObjectUserSearchRequest body, IEnumerable<string> fields = null,
            int size = 30, int page = 1, string sortBy = null)
        {
            var urlBuilder = new UrlBuilder(Controller + Separator + Search);

            urlBuilder.AddParam(QueryStringKey.size, size.ToString());
            urlBuilder.AddParam(QueryStringKey.page, page.ToString());

            // An empty sequence is left out like a null one, as Aggregate needs an element.
            if (fields != null && fields.Any())
            {
                urlBuilder.AddParam(QueryStringKey.fields,
                    fields.Aggregate((current, next) => current + "," + next));
            }

            if (!string.IsNullOrWhiteSpace(sortBy))
            {
                urlBuilder.AddParam(QueryStringKey.sortBy, sortBy);
            }

            return SendRequest<ProtectedObjectDetailsSearchResponse, ProtectedObjectUserSearchRequest>(
                urlBuilder.Build(), HttpMethod.Post, body, null, false, false);
        }
    }
}
