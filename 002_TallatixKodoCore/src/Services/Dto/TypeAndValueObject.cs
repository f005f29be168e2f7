/*
 * Holds a loosely typed value tagged with a KodoValueType, plus two JSON records built on it. One
 * is a constraint with its own type. The other is a custom parameter key with a name, a secret
 * flag, constraints and a default value. GetValueObjectType maps the tag to a CLR type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ConstraintDetails : TypeAndValueObject
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ConstraintType Type { get; set; }
    }


    public class CustomParameterKeyDetails : TypeAndValueObject
    {
        /// <summary>
        /// Constraints start empty, so a record without that key has an empty list rather than
        /// null.
        /// </summary>
        public CustomParameterKeyDetails()
        {
            Constraints = new List<ConstraintDetails>();
        }
        [JsonProperty("constraints")]
        public List<ConstraintDetails> Constraints { get; set; }

        /// <summary>
        /// This is a second name for Value. When written, both "value" and "defaultValue" carry the
        /// same content. When read, whichever of the two keys appears later wins.
        /// </summary>
        [JsonProperty("defaultValue")]
        public object DefaultValue { get => Value; set => Value = value; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("secret")]
        public bool Secret { get; set; }
    }

    public class TypeAndValueObject
    {
        public Type GetValueObjectType()
        {
            // Several tags share a type: TIMESTAMP and LONG give long, and BASE64 and STRING give
            // string. Arrays map to List<T>, so INTEGER_ARRAY gives List<int>. Any tag not listed
            // throws NotImplementedException.
            switch (ValueType)
            {
                case KodoValueType.BOOLEAN:
                    return typeof(bool);
                case KodoValueType.INTEGER:
                    return typeof(int);
                case KodoValueType.LONG:
                    return typeof(long);
                case KodoValueType.STRING:
                    return typeof(string);
                case KodoValueType.TIMESTAMP:
                    return typeof(long);
                case KodoValueType.STRING_ARRAY:
                    return typeof(List<string>);
                case KodoValueType.BASE64:
                    return typeof(string);
                case KodoValueType.BOOLEAN_ARRAY:
                    return typeof(List<bool>);
                case KodoValueType.INTEGER_ARRAY:
                    return typeof(List<int>);
                case KodoValueType.LONG_ARRAY:
                    return typeof(List<long>);
                case KodoValueType.DOUBLE:
                    return typeof(double);
                case KodoValueType.DOUBLE_ARRAY:
                    return typeof(List<double>);
                default:
                    throw new NotImplementedException();
            }
        }




        /// <summary>
        /// Because this is typed as object, Json.NET fills it with its own choices, such as long
        /// for integers and JArray for arrays. These can differ from what GetValueObjectType
        /// returns.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }

        [JsonProperty("valueType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public KodoValueType ValueType { get; set; }
    }
}
