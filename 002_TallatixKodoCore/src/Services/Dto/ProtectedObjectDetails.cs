/*
 * Event entity describing a protected file or folder, read from JSON and converted into an Element
 * by ToElement. Type and StringType are two views of one value: JSON reads and writes the string,
 * and each setter keeps the other backing field in step.
 */
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ProtectedObjectDetails : BaseEventDTO
    {
        /// <summary>
        /// Backing fields shared by Type and StringType.
        /// </summary>
        private ElementType _type;
        private string _stringType;

        public ProtectedObjectDetails():base()
        {
            Tags = new List<NameAndGuidListRecord>();
        }
        [JsonProperty("contactAccountType")]
        public string ContactAccountType { get; set; }

        [JsonProperty("containerId")]
        public string ContainerId { get; set; }

        [JsonProperty("device")]
        public NameAndGuidListRecord Device { get; set; }

        [JsonProperty("directory")]
        public string Directory { get; set; }

        [JsonProperty("lastVersion")]
        public ProtectedObjectVersionDetails LastVersion { get; set; }

        [JsonProperty("parent")]
        public NameAndGuidListRecord Parent { get; set; }

        [JsonProperty("share")]
        public NameAndGuidListRecord Share { get; set; }

        [JsonProperty("tags")]
        public List<NameAndGuidListRecord> Tags { get; set; }

        [JsonIgnore]
        public ElementType Type
        {
            get { return _type; }
            set { _type = value; _stringType = value.ToString(); }
        }

        [JsonProperty("type")]
        public string StringType
        {
            get { return _stringType; }
            // Passes NOT_DEFINED to ToEnum as the fallback value; the raw string is kept as
            // received, so it is what gets written back out.
            set { _stringType = value; _type = _stringType.ToEnum(ElementType.NOT_DEFINED); }
        }

        [JsonProperty("user")]
        public NameAndGuidListRecord User { get; set; }

        /// <summary>
        /// Times from LastVersion are scaled down by integer division by 1000, e.g. 1234567 becomes
        /// 1234, to match the Unix timestamps set in the other branch.
        /// </summary>
        public Element ToElement()
        {
            Element element = new Element();
            element.Rel = Type;
            element.DisplayName = Name;
            element.Name = Name;
            element.Directory = Directory;
            if (LastVersion != null)
            {
                element.HashCode = LastVersion.HashCode;
                element.ElementSize = LastVersion.FileSize;
                element.LastWriteTime = LastVersion.LastWriteDate / 1000;
                element.CreationTime = LastVersion.CreationDate / 1000;
                element.Guid = LastVersion.Guid;
            }
            else
            {
                element.HashCode = ProtectedObjectDetailsSearchResponse.DirectoryHashCode;
                element.ElementSize = 0;

                element.LastWriteTime = DateTimeHelper.DateTimeToUnixTimeStamp(System.DateTime.Now);
                element.CreationTime = DateTimeHelper.DateTimeToUnixTimeStamp(System.DateTime.Now);
                element.Guid = "0";
            }

            element.FileId = Guid;
            element.MyKodoGuid = User.guid;
            // The URL is res/file followed by the raw-URL-encoded Directory/Name path, plus a
            // history query parameter holding CreationTime, so it depends on the time chosen
            // above.
            element.Url = "res/file" + StringsUtils.RawUrlEncode(element.Directory + "/" + element.Name);

            UrlBuilder builder = new UrlBuilder(element.Url);
            builder.AddParam(QueryStringKey.history, element.CreationTime.ToString());

            element.Url = builder.Build();

            return element;
        }
    }
}
