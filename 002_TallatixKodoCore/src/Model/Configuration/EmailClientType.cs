/*
 * Describes an email client kind by numeric Id and name, together with the file extensions whose
 * files belong to it; equality and hashing use the Id alone.
 */
using Tallatix.Kodo.Core.Infrastructure.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    [DataContract]
    public class EmailClientType: DomainEntity, IPersistentDomainEntity
    {
        public EmailClientType()
        {
            Id = 0;
            // Starts with an empty list, so Extensions can be read or added to before anything is
            // loaded.
            Extensions = new List<FileExtension>();
        }

        public EmailClientType(int id, string name)
            : this()
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Two instances with the same Id are equal even if Name or Extensions differ.
        /// </summary>
        public override bool Equals(object other)
        {
            EmailClientType emailClientType = other as EmailClientType;

            if (emailClientType == null)
            {
                return false;
            }
            
            return this.Id.Equals(emailClientType.Id);
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        [Key]
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        [StringLength(100)]
        public string Name { get; set; }
        [DataMember]
        public virtual List<FileExtension> Extensions { get; set; }
    }
}
