/*
 * Checks how Element's metadata is read from JSON. A JSON object comes back as its JSON text,
 * which callers parse again. A JSON string is kept as it is, and null leaves Metadata null.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Xunit;

namespace TallatixKodo.Tests
{
    public class MetadataConverterTests
    {
        [Fact]
        public void ObjectMetadata_IsReadBackAsJsonTheCallersParse()
        {
            var element = JsonConvert.DeserializeObject<Element>("{\"name\":\"m.eml\",\"metadata\":{\"subject\":\"Quarterly report\"}}");

            Assert.Equal("Quarterly report", JsonConvert.DeserializeObject<EmailMetadata>(element.Metadata.Value).Subject);
        }

        [Fact]
        public void StringMetadata_IsKeptAsItIs_AndNullGivesNoMetadata()
        {
            // The escaped JSON string holds the JSON text itself, so Value is that text with its
            // escapes removed.
            Assert.Equal("{\"subject\":\"x\"}", JsonConvert.DeserializeObject<Element>("{\"metadata\":\"{\\\"subject\\\":\\\"x\\\"}\"}").Metadata.Value);
            Assert.Null(JsonConvert.DeserializeObject<Element>("{\"metadata\":null}").Metadata);
        }
    }
}
