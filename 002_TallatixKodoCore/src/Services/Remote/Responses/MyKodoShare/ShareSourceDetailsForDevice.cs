/*
 * One source of a share as seen by a device: source type, the device and user as name and guid
 * pairs, the access path and the namespace.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Services.Enums;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class ShareSourceDetailsForDevice
    {
        public String accessPath { get; set; }

        public NameAndGuidListRecord device { get; set; }

        /// <summary>
        /// namespace is a C# keyword, so the property is renamed and mapped back to JSON key
        /// namespace.
        /// </summary>
        [JsonProperty("namespace")]
        public String Namespace { get; set; }

        public FileSource sourceType { get; set; }

        public NameAndGuidListRecord tallatixUser { get; set; }
    }
}
