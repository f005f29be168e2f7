/*
 * Remote lookup of protected objects: version history by guid and a paged search. It is
 * IDisposable, so callers dispose it when finished. IApiService exposes the same two signatures.
 */
namespace Tallatix.Kodo.Core.Services.Remote
{
    using System;
    using System.Collections.Generic;
    using Tallatix.Kodo.Core.Services.Dto;

    public interface IProtectedObjectsService: IDisposable
    {
        List<ProtectedObjectVersionDetails> GetProtectedObjectVersions(string guid);

        /// <summary>
        /// The C# compiler fills in omitted optional arguments at the call site. Omitting all of
        /// them sends a null field list, size 30, page 1 and no sort key.
        /// </summary>
        KodoCollection<ProtectedObjectDetailsSearchResponse> SearchProtectedObject(
                                                                                    ProtectedObjectUserSearchRequest body
                                                                                  , IEnumerable<string> fields = null
                                                                                  , int size = 30
                                                                                  , int page = 1
                                                                                  , string sortBy = null
                                                                                  );
    }
}
