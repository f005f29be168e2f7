/*
 * Holds a key string and its GUID; the GUID arrives under JSON key guid but is named
 * EncryptionKeyGuid.
 */
namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class KeyResponse
    {
        [Newtonsoft.Json.JsonProperty("key")]
        public string Key { get; set; }

        [Newtonsoft.Json.JsonProperty("guid")]
        public string EncryptionKeyGuid { get; set; }
    }
}
