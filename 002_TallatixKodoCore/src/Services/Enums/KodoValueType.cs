/*
 * Type tags for values. Each scalar kind has an _ARRAY variant, except BASE64, TIMESTAMP and TEXT.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{

    public enum KodoValueType
    {
        STRING,
        STRING_ARRAY,
        BASE64,
        BOOLEAN,
        BOOLEAN_ARRAY,
        INTEGER,
        INTEGER_ARRAY,
        LONG,
        LONG_ARRAY,
        DOUBLE,
        DOUBLE_ARRAY,
        TIMESTAMP,
        TEXT
    }

}
