/*
 * Kinds of stored element. Json.NET reads and writes them by name, so FILE travels as "FILE"
 * rather than 7, and reordering the members changes only the in-code values.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ElementType
    {
        NOT_DEFINED,
        CONTACT,
        CONTACT_V2,
        CALENDAR,
        OFFICE365_CALENDAR,
        OFFICE365_CALENDAR_EVENT,
        EMAIL,
        FILE,
        DIRECTORY,
        THUMBNAIL,
        METADATA,
        LOGS
    }
}
