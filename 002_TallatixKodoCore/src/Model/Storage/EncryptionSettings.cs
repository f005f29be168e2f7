/*
 * Shares its key with its Settings row, so each Settings row has at most one EncryptionSettings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// Whether backups are encrypted, and the encryption password in its encrypted form.
    /// </summary>
    [Table("EncryptionSettings")]
    public class EncryptionSettings : DomainEntity
    {
        public EncryptionSettings()
        {
        }

        [Key]
        public Guid SettingsId { get; set; }

        public bool UseEncryption { get; set; }

        public bool EncryptionAllowed { get; set; }

        [StringLength(1024)]
        public string EncryptionPassword { get; set; }

        public string GetPassword()
        {
            // Decrypts on every call, and the plain text is never kept on the entity.
            return Encryption.ToInsecureString(Encryption.DecryptString(EncryptionPassword));
        }
    }
}
