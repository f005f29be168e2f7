/*
 * Data contract pairing a version string with a forced-installation flag, both set by the only
 * constructor.
 */
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class UpdateDTO
    {
        public UpdateDTO(string version, bool forceInstallation)
        {
            Version = version;
            ForceInstallation = forceInstallation;
        }

        [DataMember]
        public bool ForceInstallation { get; set; }
        [DataMember]
        public string Version { get; set; }
    }
}
