/*
 * Builds one restore entry from either a storage-manager object or a server element, keeps it
 * serializable as a data contract, and can turn it back into a TsmObjectDto. FullNameWithDrive
 * joins the file space, Hl and Ll into a local or UNC path, which FileExists checks on disk.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Infrastructure.DTO
{
    /// <summary>
    /// One file selected for restore, from the storage manager or from a device listed by the
    /// server. Url is the server-relative download address, FileGuid the version's guid.
    /// </summary>
    [DataContract]
    public class RestoreObject
    {
        public RestoreObject()
        {
        }

        /// <summary>
        /// Copies only the storage-manager fields; Url, FileGuid, DisplayName, KodoDirectory and
        /// DeviceGuid stay null because this source has none of them.
        /// </summary>
        public RestoreObject(TsmObjectDto tsmObjectDto)
        {
            Hl = tsmObjectDto.Hl;
            Ll = tsmObjectDto.Ll;
            FileSpace = tsmObjectDto.FileSpace;
            Size = tsmObjectDto.Size;
            BackupDate = tsmObjectDto.BackupDate;
            TSMBackupDate = tsmObjectDto.TsmBackupDate;
            IsFile = tsmObjectDto.IsFile;
            IsDeleted = tsmObjectDto.IsDeleted;
            RestoreSourceType = RestoreSourceType.TSM;
        }

        /// <summary>
        /// The element constructor runs first, then the device guid and file space are set; without
        /// this overload FileSpace stays null and FullNameWithDrive returns the plain name.
        /// </summary>
        public RestoreObject(Element element, string deviceGuid, string filespace, RestoreSourceType restoreSourceType)
            : this(element, restoreSourceType)
        {
            DeviceGuid = deviceGuid;
            FileSpace = filespace;
        }

        /// <summary>
        /// The element's Name becomes Ll, and both dates take the element's last write time because
        /// a server element carries a single date. Any element type other than DIRECTORY counts as
        /// a file.
        /// </summary>
        public RestoreObject(Element element, RestoreSourceType restoreSourceType)
        {
            Hl = element.Hl;
            Ll = element.Name;
            DisplayName = element.DisplayNameByMetadata;
            KodoDirectory = element.Directory;
            Size = element.ElementSize;
            BackupDate = element.GetLastWriteTime();
            TSMBackupDate = BackupDate;
            Url = element.Url;
            FileGuid = element.Guid;
            IsFile = element.ElementType != Services.Enums.ElementType.DIRECTORY;
            IsDeleted = element.Deleted;
            RestoreSourceType = restoreSourceType;
        }

        [DataMember]
        public string Hl { get; set; }

        [DataMember]
        public string Ll { get; set; }

        [DataMember]
        public string FileSpace { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// The element's directory as the server names it.
        /// </summary>
        [DataMember]
        public string KodoDirectory { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public DateTime BackupDate { get; set; }

        [DataMember]
        public DateTime TSMBackupDate { get; set; }

        [DataMember]
        public bool IsFile { get; set; }

        [DataMember]
        public bool IsDeleted { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public string FileGuid { get; set; }

        [DataMember]
        public string DeviceGuid { get; set; }

        [DataMember]
        public string EncryptionPasword { get; set; }

        [DataMember]
        public bool IsEncrypted { get; set; }

        [DataMember]
        public RestoreSourceType RestoreSourceType { get; set; }

        public string FullName
        {
            // Hl and Ll are joined with no separator added, so Hl "\docs\" and Ll "a.txt" give
            // "\docs\a.txt".
            get { return string.Format("{0}{1}", Hl, Ll); }
        }

        /// <summary>
        /// A file space longer than one character is a host and gives a UNC path; one character is
        /// a drive letter; none leaves the plain name.
        /// </summary>
        public string FullNameWithDrive
        {
            get
            {
                if (string.IsNullOrEmpty(FileSpace))
                    return FullName;
                // For example, FileSpace "srv" gives "\\srv\docs\a.txt", and FileSpace "C" gives
                // "C:\docs\a.txt".
                if (FileSpace.Length > 1)
                    return string.Format(@"\\{0}{1}", FileSpace, FullName);
                return string.Format(@"{0}:{1}", FileSpace, FullName);
            }
        }

        public bool FileExists
        {
            // File.Exists returns false rather than throwing when the path is invalid or cannot be
            // reached.
            get { return File.Exists(FullNameWithDrive); }
        }

        public TsmObjectDto ToTsmObjectDto()
        {
            // Url, guids, display name, directory and encryption fields are dropped, so the round
            // trip keeps only the storage-manager fields.
            return new TsmObjectDto(Hl, Ll, Size, BackupDate)
            {
                FileSpace = FileSpace,
                TsmBackupDate = TSMBackupDate,
                IsFile = IsFile,
                IsDeleted = IsDeleted
            };
        }
    }
}
