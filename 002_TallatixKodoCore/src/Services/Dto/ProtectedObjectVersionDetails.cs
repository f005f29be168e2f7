/*
 * Version metadata for a protected object, read from JSON: dates, sizes, hashes, an encryption
 * flag and identifiers.
 */
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ProtectedObjectVersionDetails
    {
        [JsonProperty("androidSize")]
        public long AndroidSize { get; set; }

        /// <summary>
        /// ProtectedObjectDetails.ToElement divides CreationDate and LastWriteDate by 1000 and
        /// copies FileSize, HashCode and Guid; no code here reads the other members.
        /// </summary>
        [JsonProperty("creationDate")]
        public long CreationDate { get; set; }

        [JsonProperty("deletionDate")]
        public long DeletionDate { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("encrypted")]
        public bool Encrypted { get; set; }

        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("hashCode")]
        public string HashCode { get; set; }

        [JsonProperty("iosSize")]
        public long IosSize { get; set; }

        [JsonProperty("lastWriteDate")]
        public long LastWriteDate { get; set; }

        [JsonProperty("metadataHashCode")]
        public string MetadataHashCode { get; set; }

        [JsonProperty("thumbnailGuid")]
        public string ThumbnailGuid { get; set; }

        [JsonProperty("wpSize")]
        public long WpSize { get; set; }
    }
}
