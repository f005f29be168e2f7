/*
 * Scope of a tag. Json.NET writes it by name, such as "ORGANIZATION" rather than 2.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tallatix.Kodo.Core.Services.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TagScope
    {
        NONE,
        GLOBAL,
        ORGANIZATION,
        USER
    }
}
