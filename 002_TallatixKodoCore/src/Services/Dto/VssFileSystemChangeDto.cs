using System.IO;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Services.FileSystem;

namespace Tallatix.Kodo.Core.Services.Dto
{
    /// <summary>
    /// A change read from a shadow copy of the file; it goes through the temp folder only when
    /// CopyFileToTempFolder is set.
    /// </summary>
    public class VssFileSystemChangeDto : FileSystemChangeDto
    {
        public VssFileSystemChangeDto(string fullName, string snapshotPath, string mgmtClass, string temporaryDirectory, bool copyFileToTempFolder)
            : base(fullName, ChangeType.Changed, temporaryDirectory, mgmtClass)
        {
            SnapshotPath = snapshotPath;
            CopyFileToTempFolder = copyFileToTempFolder;
            TempFileType = TempFileType.Snapshot;
            var snapshot = new FileInfo(snapshotPath);
            Size = snapshot.Length;
            LastModyficationTime = snapshot.LastWriteTime;
        }

        public bool CopyFileToTempFolder { get; private set; }

        public string SnapshotPath { get; private set; }

        protected override string SourceFileName
        {
            get { return SnapshotPath; }
        }
    }
}
