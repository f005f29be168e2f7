/*
 * Carries a per-device summary for DataContract serialization: file counts, data totals, the quota
 * and warning threshold, a flag for each telling whether it was exceeded, the policy name, and
 * whether the user may modify the policy. All twelve properties are DataMembers, and nothing here
 * computes any of them; whoever fills the object sets them.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class ApplicationOverviewDto
    {
        [DataMember]
        public long ActiveFiles { get; set; }

        [DataMember]
        public bool CanUserModifyPolicy { get; set; }

        [DataMember]
        public string DeviceAlias { get; set; }

        [DataMember]
        public string DeviceGuid { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        [DataMember]
        public long TotalData { get; set; }

        [DataMember]
        public long TotalDataDedup { get; set; }

        [DataMember]
        public long TotalDataQuota { get; set; }

        /// <summary>
        /// Stored independently of TotalData and TotalDataQuota; no code here compares the two to
        /// derive it.
        /// </summary>
        [DataMember]
        public bool TotalDataQuotaExceeded { get; set; }

        [DataMember]
        public long TotalDataWarningThreshold { get; set; }

        [DataMember]
        public bool TotalDataWarningThresholdExceeded { get; set; }

        [DataMember]
        public long TotalFiles { get; set; }
    }
}
