/*
 * Builds the JSON tag list as guid objects; Add wraps each string in a StringGuid and recreates
 * the list first if Tags was set to null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class TagsGuidList
    {
        [JsonProperty("tags")]
        public List<StringGuid> Tags { get; set; }

        public TagsGuidList()
        {
            Tags = new List<StringGuid>();
        }

        public void Add(string tag)
        {
            if (Tags == null)
                Tags = new List<StringGuid>();
            
            Tags.Add(new StringGuid(tag));
        }
    }
}
