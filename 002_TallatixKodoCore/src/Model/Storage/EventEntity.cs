using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Services.Dto;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// A server event, pending until processed. Date is in Unix milliseconds, as the server sends it.
    /// </summary>
    [Table("EventEntitys")]
    public class EventEntity : DomainEntity
    {
        public EventEntity()
        {
        }

        public EventEntity(EntityEventListRecord record)
        {
            GUID = record.Guid;
            Date = record.Date;
            Complited = false;
        }

        [Key]
        [StringLength(255)]
        public string GUID { get; set; }

        public long Date { get; set; }

        public bool Complited { get; set; }
    }
}
