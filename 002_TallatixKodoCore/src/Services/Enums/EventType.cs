/*
 * Change kinds such as CREATED or MOVED, read and written as JSON strings. In code, MOVED is 5.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tallatix.Kodo.Core.Services.Enums
{

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventType
    {
		CREATED,
        DELETED,
        UPDATED,
        ASSIGNED_TO,
        REMOVED_FROM,
        MOVED
    }

}
