using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// <summary>
    /// A request body holding a single "value".
    /// </summary>
    public class ValueDto<T>
    {
        public ValueDto(T value)
        {
            Value = value;
        }

        [JsonProperty("value")]
        public T Value { get; set; }
    }
}
