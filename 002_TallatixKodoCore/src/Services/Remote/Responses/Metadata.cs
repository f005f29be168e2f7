/*
 * Wraps one string Value; JSON reading and writing go through MetadataConverter instead of default
 * property mapping.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Converters;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [JsonConverter(typeof(MetadataConverter))]
    public class Metadata
    {
        public string Value { get; set; }
    }
}
