/*
 * Generic page envelope read from JSON. It holds links under "_links", the page, size and
 * totalSize counts, and the TResult items under "values". Opt-in mode ignores any unmarked
 * members.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonObject(MemberSerialization.OptIn)]
    public class KodoCollection<TResult>
    {
        [JsonProperty("_links")]
        public IEnumerable<HateoasLink> Links { get; set; }
        [JsonProperty("page")]
        public int Page { get; set; }
        [JsonProperty("size")]
        public int Size { get; set; }
        [JsonProperty("totalSize")]
        public int TotalSize { get; set; }
        [JsonProperty("values")]
        public IEnumerable<TResult> Values { get; set; }
    }
}
