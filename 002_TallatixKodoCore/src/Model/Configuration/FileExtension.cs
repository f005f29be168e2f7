/*
 * Represents one file extension keyed by its bare text, such as "abc", and turns it into a glob
 * for file searches; equality and hashing use that key.
 */
using Tallatix.Kodo.Core.Infrastructure.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    [DataContract]
    public class FileExtension : DomainEntity
    {
        public FileExtension()
        {
            // An empty Id rather than null keeps Extension and GetHashCode usable on a default
            // instance.
            Id = string.Empty;
        }

        public FileExtension(string id)
        {
            Id = id;
        }

        public FileExtension(string id, string type)
            : this(id)
        {
            Type = type;
        }

        public override bool Equals(object obj)
        {
            FileExtension extension = obj as FileExtension;
            // The keys are compared ordinally and case-sensitively, so "abc" and "ABC" count as
            // different extensions.
            return extension != null && Id == extension.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        [Key]
        [DataMember]
        [StringLength(255)]
        public string Id { get; private set; }

        [NotMapped]
        public string Extension
        {
            // Id "abc" gives "*.abc"; GetEmailFiles strips the star again when it builds its
            // regex.
            get { return string.Format("*.{0}", Id); }
        }

        [DataMember]
        [StringLength(128)]
        public string Description { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
