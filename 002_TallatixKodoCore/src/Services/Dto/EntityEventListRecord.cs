/*
 * Describes one entity event read from JSON: its author, context, time, kinds and the entity it
 * concerns. The class-level JsonConverter attribute hands Json.NET conversion of this type to
 * EntityEventListRecordConverter.
 */
using Tallatix.Kodo.Core.Infrastructure.JsonConverters;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonConverter(typeof(EntityEventListRecordConverter))]
    public class EntityEventListRecord
    {
        [JsonProperty("author")]
        public NameAndGuidListRecord Author { get; set; }

        [JsonProperty("context")]
        public NameAndGuidListRecord Context { get; set; }

        [JsonProperty("contextType")]
        public EntityType ContextType { get; set; }

        [JsonProperty("date")]
        public long Date { get; set; }

        [JsonProperty("entity")]
        public BaseEventDTO Entity { get; set; }

        [JsonProperty("entityType")]
        public EntityType EntityType { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("type")]
        public EventType Type { get; set; }

        /// <summary>
        /// Converts only when Entity is a ProtectedObjectDetails, delegating to its ToElement; a
        /// null Entity or any other entity type, such as ShareDetailsForEvent, yields null, so
        /// callers must check the result.
        /// </summary>
        public Element ToElement()
        {
            Element element = null;
            
            if (Entity is ProtectedObjectDetails)
            {
                element = (Entity as ProtectedObjectDetails).ToElement();
            }

            return element;
        }
    }
}
