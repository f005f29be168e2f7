using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// A share the user made of own files; MyKodoFile rows point to it.
    /// </summary>
    [Table("MyKodoUserShares")]
    public class MyKodoUserShare : DomainEntity
    {
        [Key]
        [StringLength(255)]
        public string ShareGuid { get; set; }

        [StringLength(260)]
        public string Directory { get; set; }

        public virtual ICollection<MyKodoFile> MyKodoFiles { get; set; }
    }
}
