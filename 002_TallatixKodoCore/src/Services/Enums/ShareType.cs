/*
 * Share kinds, written to JSON as names such as "ADMIN" rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tallatix.Kodo.Core.Services.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ShareType
    {
		EMPTY,
        ADMIN,
        USER
    }
}
