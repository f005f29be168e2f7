/*
 * Entity kinds, serialized to JSON by name, so TALLATIXUSER is written as "TALLATIXUSER" instead
 * of 3.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tallatix.Kodo.Core.Services.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EntityType
    {
		DEVICE,
        PROTECTEDOBJECT,
        SHARE,
        TALLATIXUSER,
        USERGROUP
    }
}
