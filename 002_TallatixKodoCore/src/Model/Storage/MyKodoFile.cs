/*
 * Represents one entry of the MyKodo backup tree, either a file or a folder, built on
 * BackupFileBase, which receives the names, size and date from the constructors. The constructors
 * differ in whether they set a checksum, a FileId and a BackupDate, and CopyMyKodoFile refreshes
 * an existing entry from an updated one.
 */
using System;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Model.Storage
{
    [DataContract]
    public class MyKodoFile : BackupFileBase
    {
        public MyKodoFile()
        {
            IsFile = true;
        }

        public MyKodoFile(string hl, string ll, int fileSize, DateTime date) : base(hl, ll, fileSize, date)
        {
            IsFile = true;
            BackupDate = DateTime.Now;
        }

        public MyKodoFile(string hl, string ll, int fileSize, DateTime date, string checkSum,bool isFile) : base(hl, ll, fileSize, date)
        {
            CheckSum = checkSum;
            IsFile = isFile;
            BackupDate = DateTime.Now;
        }

        /// <summary>
        /// Unlike the other constructors that take data, this one does not assign BackupDate.
        /// </summary>
        public MyKodoFile(string hl, string ll, int fileSize, DateTime date, string checkSum, bool isFile, string fileId) : base(hl, ll, fileSize, date)
        {
            CheckSum = checkSum;
            IsFile = isFile;
            FileId = fileId;
        }

        /// <summary>
        /// Copies only the fields that change between backups; the other base fields stay as they
        /// are.
        /// </summary>
        public void CopyMyKodoFile(MyKodoFile updatedFile)
        {
            BackupDate = updatedFile.BackupDate;
            Size = updatedFile.Size;
            CheckSum = updatedFile.CheckSum;
            IsFile = updatedFile.IsFile;
            FileId = updatedFile.FileId;
        }

        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves it out.
        /// </summary>
        public String FileId { get; set; }
        [DataMember]
        public bool IsFile { get; set; }
        public virtual MyKodoUserShare MyKodoUserShare { get; set; }
    }
}
