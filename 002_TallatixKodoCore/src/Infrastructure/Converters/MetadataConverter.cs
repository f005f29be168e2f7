using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Infrastructure.Converters
{
    /// <summary>
    /// Keeps the server's metadata value as JSON text in Metadata.Value; callers parse it by the
    /// element's type. A string value is kept as it is.
    /// </summary>
    public class MetadataConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Metadata);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return null;
            }

            return new Metadata { Value = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None) };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((Metadata)value).Value);
        }
    }
}
