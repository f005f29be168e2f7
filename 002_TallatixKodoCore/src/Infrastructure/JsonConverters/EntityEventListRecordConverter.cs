/*
 * Reads an event record from JSON by hand, so its entity payload can be bound to the class named
 * by the event's own entityType field. ReadJson loads the whole object first. It then fills each
 * known field that is present, leaving absent ones at their defaults, and finally picks the
 * entity's type. Writing is turned off, so the serializer writes these records without this
 * converter.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using Newtonsoft.Json.Linq;


namespace Tallatix.Kodo.Core.Infrastructure.JsonConverters
{
    public class EntityEventListRecordConverter : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            // FYI: CanConvert isn't needed for deserialization; objectType is the type of the object you must instantiate and return
            return true;
        }

        /// <summary>
        /// objectType and existingValue are ignored, and the result is always a new
        /// EntityEventListRecord. A JSON null or any non-object token makes JObject.Load throw.
        /// </summary>
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load entire object into a JObject
            var obj = JObject.Load(reader);

            // Deserialize all the values first
            JToken jToken;
            var result = new EntityEventListRecord();
            jToken = obj["guid"];
            if (jToken != null)
                result.Guid = jToken.ToObject<string>();
            jToken = obj["date"];
            if (jToken != null)
                result.Date = jToken.ToObject<long>();
            jToken = obj["type"];
            if (jToken != null)
                result.Type = jToken.ToObject<EventType>();
            jToken = obj["author"];
            if (jToken != null)
                result.Author = jToken.ToObject<NameAndGuidListRecord>();
            jToken = obj["entityType"];
            if (jToken != null)
                result.EntityType = jToken.ToObject<EntityType>();
            jToken = obj["contextType"];
            if (jToken != null)
                result.ContextType = jToken.ToObject<EntityType>();
            jToken = obj["context"];
            if (jToken != null)
                result.Context = jToken.ToObject<NameAndGuidListRecord>();
            // The whole object is loaded first, so entityType is known here even when it comes
            // after entity in the JSON text. Entity types other than PROTECTEDOBJECT and SHARE
            // leave Entity unset.
            jToken = obj["entity"];
            if (jToken != null)
            {
                if (result.EntityType == EntityType.PROTECTEDOBJECT)
                {
                    result.Entity = jToken.ToObject<ProtectedObjectDetails>();
                }
                else if (result.EntityType == EntityType.SHARE)
                {
                    result.Entity = jToken.ToObject<ShareDetailsForEvent>();
                }
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }

        /// <summary>
        /// False tells the serializer not to call WriteJson, so the empty body is never used for
        /// writing.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }
    }
}
