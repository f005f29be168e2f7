using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// A file copied into the temporary folder and waiting for upload; queued again at start.
    /// </summary>
    [Table("TemporaryBackupFiles")]
    public class TemporaryBackupFile : BackupFileBase
    {
        public TemporaryBackupFile()
        {
        }

        /// <summary>
        /// Keeps what is needed to queue the change again: the file, its check sum and dates, the temp
        /// copy's path, the management class and the kind of change.
        /// </summary>
        public TemporaryBackupFile(FileSystemChangeDto change)
            : base(change.Hl, change.Ll, change.Size, change.LastModyficationTime)
        {
            CheckSum = change.CheckSum;
            BackupDate = change.BackupDate;
            TemporaryFilePath = change.TemporaryFileName;
            MgmtClass = change.MgmtClass;
            ChangeType = change.ChangeType;
            TempFileType = FileType.Backup;
        }

        public FileType TempFileType { get; set; }

        [StringLength(1024)]
        public string TemporaryFilePath { get; set; }

        [StringLength(50)]
        public string MgmtClass { get; set; }

        public ChangeType ChangeType { get; set; }

        public static void DeleteTemporaryBackupFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
