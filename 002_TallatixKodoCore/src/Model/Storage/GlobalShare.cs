using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// An admin share the device is connected to.
    /// </summary>
    [Table("GlobalShares")]
    public class GlobalShare : DomainEntity
    {
        [Key]
        [StringLength(255)]
        public string GUID { get; set; }

        [StringLength(255)]
        public string Name { get; set; }
    }
}
