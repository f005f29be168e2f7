using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// When the logs of a user (or device) were last sent to the server.
    /// </summary>
    [Table("LogsData")]
    public class LogData : DomainEntity
    {
        [Key]
        [StringLength(255)]
        public string Guid { get; set; }

        public DateTime? LogsSentDate { get; set; }
    }
}
