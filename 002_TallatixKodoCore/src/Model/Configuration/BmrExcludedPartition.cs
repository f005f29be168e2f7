/*
 * One row of a BmrClientSettings partition list, with a key the database assigns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    /// <summary>
    /// A partition left out of bare-machine-recovery backups.
    /// </summary>
    [Table("BmrExcludedPartitions")]
    public class BmrExcludedPartition : DomainEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Caps Path at 260 characters, both for validation and for the column size.
        /// </summary>
        [StringLength(260)]
        public string Path { get; set; }

        /// <summary>
        /// Nullable, so a partition row can exist without an owning settings row.
        /// </summary>
        public Guid? BmrClientSettingsId { get; set; }

        /// <summary>
        /// Ties the navigation property to BmrClientSettingsId, so no second foreign key column is
        /// created.
        /// </summary>
        [ForeignKey("BmrClientSettingsId")]
        public virtual BmrClientSettings BmrClientSettings { get; set; }
    }
}
