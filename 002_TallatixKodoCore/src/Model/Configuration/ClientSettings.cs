/*
 * Stored in its own table and serialised as a data contract; every property is a DataMember.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    /// <summary>
    /// Bandwidth limits in bytes per second; Guid.Empty as Id means not stored yet.
    /// </summary>
    [DataContract]
    [Table("ClientSettings")]
    public class ClientSettings : DomainEntity
    {
        public ClientSettings()
        {
        }

        [Key]
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// A long, so limits beyond the int range are representable.
        /// </summary>
        [DataMember]
        public long MaximumDownloadBytesPerSecond { get; set; }

        [DataMember]
        public long MaximumUploadBytesPerSecond { get; set; }

        [DataMember]
        public bool IsUserAllowToChangeBandwidth { get; set; }

        [DataMember]
        public bool IsBandwidthChangedByUser { get; set; }
    }
}
