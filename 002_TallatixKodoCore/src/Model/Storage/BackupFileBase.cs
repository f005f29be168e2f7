using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// A file held as its directory (Hl) and name (Ll). Each derived entity has its own table.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class BackupFileBase : DomainEntity
    {
        protected BackupFileBase()
        {
        }

        /// <summary>
        /// The date is both the file's modification time and the initial backup date.
        /// </summary>
        protected BackupFileBase(string hl, string ll, long size, DateTime date)
        {
            Hl = hl;
            Ll = ll;
            Size = size;
            LastModyficationTime = date;
            BackupDate = date;
        }

        [Key]
        [DataMember]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [DataMember]
        public string Hl { get; set; }

        [DataMember]
        public string Ll { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string CheckSum { get; set; }

        [DataMember]
        public DateTime BackupDate { get; set; }

        [DataMember]
        public DateTime LastModyficationTime { get; set; }
    }
}
