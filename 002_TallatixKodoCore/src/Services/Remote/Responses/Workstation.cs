/*
 * Identifies a workstation: device and workstation guids, display and machine names, OS, and
 * backend node name and password. Every field maps to a camel-case JSON key except
 * IsExternalDevice.
 */
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [DataContract]
    public class Workstation
    {
        [DataMember]
        [Newtonsoft.Json.JsonProperty("deviceGuid")]
        public string DeviceGuid { get; set; }

        [DataMember]
        [Newtonsoft.Json.JsonProperty("workstationGuid")]
        public string WorkstationGuid { get; set; }

        [DataMember]
        [Newtonsoft.Json.JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [DataMember]
        [Newtonsoft.Json.JsonProperty("workstationName")]
        public string WorkstationName { get; set; }

        [DataMember]
        [Newtonsoft.Json.JsonProperty("deviceOS")]
        public string DeviceOS { get; set; }

        /// <summary>
        /// The backend node name and password arrive as two separate JSON keys, tsmNodeName and
        /// tsmNodePassword.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("tsmNodeName")]
        public string TsmNodeName { get; set; }

        [DataMember]
        [Newtonsoft.Json.JsonProperty("tsmNodePassword")]
        public string TsmNodePassword { get; set; }

        /// <summary>
        /// Has no JsonProperty, so under the data contract its JSON name is the member name
        /// IsExternalDevice.
        /// </summary>
        [DataMember]
        public bool IsExternalDevice { get; set; }
    }
}
