/*
 * Describes one file or directory found under a snapshot root, with every value fixed at
 * construction. Both constructors strip the root from the full path to get ShortPath, then split
 * ShortPath into Directory and Name. They differ only in whether IsDirectory is passed in or read
 * from the Directory bit of the attributes. FileStream, IsReparsePoint and IsSendRequired can
 * still be set from outside after construction.
 */
using System;
using System.IO;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ElementData
    {
        /// <summary>
        /// Starts true for each new instance, and neither constructor changes it.
        /// </summary>
        public bool IsSendRequired { get; set; } = true;

        public ElementData(string snapshotFolderPath,
            string snapShotRootPath,
            DateTime lastModifiedDate,
            bool isDirectory,
            uint attributes,
            long fileSize)
        {
            SnapshotPath = snapshotFolderPath;
            // This must run before Directory and Name are set, because both read ShortPath. For
            // example, path S:\snap\docs\a.txt with root S:\snap gives ShortPath \docs\a.txt,
            // Directory \docs and Name a.txt. A path outside the root makes the constructor throw
            // ArgumentException.
            ShortPath = RemoveSnapshotPath(snapshotFolderPath, snapShotRootPath);
            LastModifiedDate = lastModifiedDate;
            Directory = Path.GetDirectoryName(ShortPath);
            Name = Path.GetFileName(ShortPath);
            IsDirectory = isDirectory;
            Attributes = attributes;
            FileSize = fileSize;
        }

        public ElementData(string snapshotFolderPath,
            string snapShotRootPath,
            DateTime lastModifiedDate,
            uint attributes,
            long fileSize)
        {
            SnapshotPath = snapshotFolderPath;
            ShortPath = RemoveSnapshotPath(snapshotFolderPath, snapShotRootPath);
            LastModifiedDate = lastModifiedDate;
            Directory = Path.GetDirectoryName(ShortPath);
            Name = Path.GetFileName(ShortPath);
            // Tests the FileAttributes.Directory bit (16). Attributes 48 (Directory plus Archive)
            // give true, and 32 (Archive alone) gives false.
            IsDirectory = (attributes & (uint)FileAttributes.Directory) == (uint)FileAttributes.Directory;
            Attributes = attributes;
            FileSize = fileSize;
        }

        /// <summary>
        /// Plain prefix removal, so the result depends on how the root is written. Root S:\snap\
        /// yields docs\a.txt with no leading separator, while root S:\snap yields \docs\a.txt.
        /// </summary>
        private string RemoveSnapshotPath(string path, string snapshotRootPath)
        {
            if (path.StartsWith(snapshotRootPath))
            {
                return path.Remove(0, snapshotRootPath.Length);
            }
            else throw new ArgumentException(path + " not start with " + snapshotRootPath);
        }

        public uint Attributes { get; private set; }
        public string Directory { get; private set; }
        public long FileSize { get; private set; }
        /// <summary>
        /// Local file handle
        /// </summary>
        public Stream FileStream { get; set; }
        public bool IsDirectory { get; private set; }
        /// <summary>
        /// Neither constructor sets this. It stays false until a caller assigns it, even when the
        /// attributes carry the reparse-point bit.
        /// </summary>
        public bool IsReparsePoint { get; set; }
        public DateTime LastModifiedDate { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Path relative to the snapshot root path
        /// </summary>
        public string ShortPath { get; private set; }
        /// <summary>
        /// Path as on snapshot filesystem
        /// </summary>
        public string SnapshotPath { get; private set; }
    }
}
