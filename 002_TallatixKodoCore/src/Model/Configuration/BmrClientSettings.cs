/*
 * Stored in its own table under a Guid key. Its partition list is linked through
 * BmrExcludedPartition.BmrClientSettingsId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    /// <summary>
    /// Bare-machine-recovery policy as the server sends it at login.
    /// </summary>
    [Table("BmrClientSettings")]
    public class BmrClientSettings : DomainEntity
    {
        public BmrClientSettings()
        {
            // Starts empty. Because the context disables lazy loading, the list stays empty unless
            // the partitions are loaded explicitly.
            ExcludedPartitions = new List<BmrExcludedPartition>();
        }

        [Key]
        public Guid Id { get; set; }

        public bool Enabled { get; set; }

        public long RetentionPeriod { get; set; }

        public int RetentionVersions { get; set; }

        public virtual List<BmrExcludedPartition> ExcludedPartitions { get; set; }
    }
}
