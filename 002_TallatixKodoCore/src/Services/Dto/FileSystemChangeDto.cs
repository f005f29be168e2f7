using System;
using System.IO;
using System.Text;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Services.FileSystem;

namespace Tallatix.Kodo.Core.Services.Dto
{
    /// <summary>
    /// One change of a file to back up: Hl is its directory with a trailing separator, as the backup
    /// records keep it (FullName = Hl + Ll), and Ll its name.
    /// A change with a temporary directory is copied there before upload and sent from the copy.
    /// </summary>
    public class FileSystemChangeDto
    {
        /// <summary>
        /// Storage-manager limits in UTF-8 bytes of the high-level and low-level names.
        /// </summary>
        private const int MaxHlLength = 1024;
        private const int MaxLlLength = 256;

        private string _checkSum;
        private string _fullName;

        public FileSystemChangeDto()
        {
            var now = DateTime.Now;
            BackupDate = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
            // Only files are backed up; the storage manager keeps the object as a file.
            IsFile = true;
        }

        public FileSystemChangeDto(string fullName, ChangeType changeType)
            : this()
        {
            _fullName = fullName;
            Hl = Path.GetDirectoryName(fullName);
            if (!string.IsNullOrEmpty(Hl) && !Hl.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                Hl += Path.DirectorySeparatorChar;
            }
            Ll = Path.GetFileName(fullName);
            ChangeType = changeType;
        }

        public FileSystemChangeDto(string fullName, ChangeType changeType, string temporaryDirectory, string mgmtClass)
            : this(fullName, changeType)
        {
            TemporaryDirectory = temporaryDirectory;
            MgmtClass = mgmtClass;
            if (!string.IsNullOrEmpty(temporaryDirectory))
            {
                TemporaryFileName = Path.Combine(temporaryDirectory, Guid.NewGuid().ToString("N") + Path.GetExtension(Ll));
            }
        }

        public FileSystemChangeDto(string fullName, ChangeType changeType, string temporaryDirectory, string mgmtClass, long size, DateTime lastWriteTime)
            : this(fullName, changeType, temporaryDirectory, mgmtClass)
        {
            Size = size;
            LastModyficationTime = lastWriteTime;
        }

        public DateTime BackupDate { get; set; }

        public ChangeType ChangeType { get; private set; }

        /// <summary>
        /// MD5 of the source (or snapshot) file, read on first use, so before any temp copy.
        /// </summary>
        public string CheckSum
        {
            get
            {
                if (_checkSum == null)
                {
                    _checkSum = FileHelper.GetCheckSum(SourceFileName);
                }

                return _checkSum;
            }
            private set
            {
                _checkSum = value;
            }
        }

        public string FullName
        {
            get { return _fullName ?? Hl + Ll; }
            private set { _fullName = value; }
        }

        public string Hl { get; private set; }

        public bool IsFile { get; set; }

        public DateTime LastModyficationTime { get; set; }

        public string Ll { get; private set; }

        public string MgmtClass { get; private set; }

        public long Size { get; set; }

        public string TemporaryDirectory { get; private set; }

        public string TemporaryFileName { get; private set; }

        public TempFileType TempFileType { get; protected set; }

        /// <summary>
        /// The staging row keeps the temp copy's path under this name.
        /// </summary>
        private string TemporaryFilePath
        {
            set { TemporaryFileName = value; }
        }

        /// <summary>
        /// The file the data is read from when there is no temp copy.
        /// </summary>
        protected virtual string SourceFileName
        {
            get { return FullName; }
        }

        /// <summary>
        /// Copies the source into the temp directory when the drive and the temp folder have room;
        /// a refused file is kept by TempDirHelper and sent again when space frees up.
        /// </summary>
        public bool CopyFileToTemp()
        {
            if (!TempDirHelper.IsFreeSpaceAvailable(this, Size))
            {
                return false;
            }

            Directory.CreateDirectory(TemporaryDirectory);
            using (var source = new FileStream(SourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var target = new FileStream(TemporaryFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
            }

            TempDirHelper.AfterAddFileToTemp(TemporaryFileName);
            return true;
        }

        public void DeleteTempFile()
        {
            if (string.IsNullOrEmpty(TemporaryFileName) || !File.Exists(TemporaryFileName))
            {
                return;
            }

            var size = new FileInfo(TemporaryFileName).Length;
            File.Delete(TemporaryFileName);
            TempDirHelper.AfterDeleteFileToTemp(TemporaryFileName, size);
        }

        public void GetData(Action<byte[]> chunk)
        {
            var throttle = GlobalService.GetMaximumUploadBytesPerSecond() > 0;
            if (HasTempCopy())
            {
                if (throttle)
                    FileHelper.ReadThrottleSharedFile(TemporaryFileName, chunk);
                else
                    FileHelper.ReadSharedFile(TemporaryFileName, chunk);
                return;
            }

            using (var stream = OpenSource())
            {
                if (throttle)
                    FileHelper.ReadThrottleFileFromSnapshot(stream, stream.Length, chunk);
                else
                    FileHelper.ReadFileFromSnapshot(stream, stream.Length, chunk);
            }
        }

        public void GetEncryptedData(Action<byte[]> chunk, byte[] key, byte[] iv)
        {
            var throttle = GlobalService.GetMaximumUploadBytesPerSecond() > 0;
            if (HasTempCopy())
            {
                if (throttle)
                    FileHelper.ReadAndEncryptThrottleSharedFile(TemporaryFileName, chunk, key, iv);
                else
                    FileHelper.ReadAndEncryptSharedFile(TemporaryFileName, chunk, key, iv);
                return;
            }

            using (var stream = OpenSource())
            {
                if (throttle)
                    FileHelper.ReadAndEncryptThrottleFileFromSnapshot(stream, stream.Length, chunk, key, iv);
                else
                    FileHelper.ReadAndEncryptFileFromSnapshot(stream, stream.Length, chunk, key, iv);
            }
        }

        public bool IsPathToLongForTSM()
        {
            return Encoding.UTF8.GetByteCount(Hl ?? string.Empty) >= MaxHlLength
                || Encoding.UTF8.GetByteCount(Ll ?? string.Empty) >= MaxLlLength;
        }

        private bool HasTempCopy()
        {
            return !string.IsNullOrEmpty(TemporaryFileName) && File.Exists(TemporaryFileName);
        }

        private Stream OpenSource()
        {
            return new FileStream(SourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
