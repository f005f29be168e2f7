using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// The local record of a file that has been sent to backup.
    /// </summary>
    [Table("BackupFiles")]
    public class BackupFile : BackupFileBase
    {
        public BackupFile()
        {
        }

        [NotMapped]
        public string FullName
        {
            get { return Hl + Ll; }
        }

        public void Backup(DateTime backupDate, string checkSum, long size)
        {
            BackupDate = backupDate;
            CheckSum = checkSum;
            Size = size;
        }
    }
}
