/*
 * Carries one TSM backup object in a serializable form, built either from a TsmObject or from
 * explicit parts. Hl, Ll and FileSpace combine into full paths. FileSpace is read as a host name
 * when it is longer than one character and as a drive letter otherwise. The TsmObject constructor
 * works out BackupDate from the ObjInfo text, falling back to the object's own BackupDate, which
 * TsmBackupDate keeps unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Tallatix.TsmApi.Net;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using System.IO;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [Serializable]
    [DataContract]
    public class TsmObjectDto
    {
        #region Fields

        /// <summary>
        /// Explicit file space. When it is empty, FileSpace falls back to the first character of
        /// Hl.
        /// </summary>
        private string _fileSpace;
        private string _hl;

        #endregion

        #region Constructors

        public TsmObjectDto()
        {
        }

        public TsmObjectDto(string hl, string ll, long fileSize, DateTime date)
        {
            this.Hl = hl;
            this.Ll = ll;
            this.Size = fileSize;
            this.BackupDate = date;
        }

        public TsmObjectDto(TsmObject tsmObject)
        {
            // Hl must be set before FileSpace. The Hl setter can store a host in _fileSpace, and
            // the FileSpace setter replaces it only when TsmObject.FileSpace is non-empty.
            this.Hl = tsmObject.Hl;
            this.Ll = tsmObject.Ll;
            this.Size = tsmObject.Size;
            this.IsFile = tsmObject.IsFile;
            this.FileSpace = tsmObject.FileSpace;
            DateTime date;
            // BackupDate is tried in this order. First, ObjInfo as exact "yyyy-MM-dd HH:mm:ss".
            // Next, ObjInfo as JSON whose Date is exact "yyyyMMddHHmmss". Then a free
            // DateTime.TryParse of ObjInfo. Last, tsmObject.BackupDate.
            if (DateTime.TryParseExact(tsmObject.ObjInfo, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                this.BackupDate = date;
            else
            {
                try
                {
                    var tsmObjectInfo = JsonConvert.DeserializeObject<ObjInfo>(tsmObject.ObjInfo);
                    if (tsmObjectInfo != null
                        && !string.IsNullOrEmpty(tsmObjectInfo.Date))
                    {
                        // A JSON Date that fails the exact format goes straight to
                        // tsmObject.BackupDate, without trying a free parse.
                        if (DateTime.TryParseExact(tsmObjectInfo.Date, "yyyyMMddHHmmss",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            this.BackupDate = date;
                        else
                            this.BackupDate = tsmObject.BackupDate;

                    }
                    else
                    {
                        this.BackupDate = DateTime.TryParse(tsmObject.ObjInfo, out date) ? date : tsmObject.BackupDate;
                    }
                }
                catch
                {
                    // Reached when ObjInfo cannot be read as ObjInfo JSON, so free-form date text
                    // still gets a try before the fallback.
                    this.BackupDate = DateTime.TryParse(tsmObject.ObjInfo, out date) ? date : tsmObject.BackupDate;
                }

            }
            this.TsmBackupDate = tsmObject.BackupDate;
            this.MgmtClass = tsmObject.MgmtClass;
        }



        public class ObjInfo
        {
            [JsonProperty("Persmission")]
            public string Persmission { get; set; }
            [JsonProperty("Date")]
            public string Date { get; set; }
            [JsonProperty("CheckSum")]
            public string CheckSum { get; set; }
            [JsonProperty("ModificationDate")]
            public string ModificationDate { get; set; }
        }
        #endregion

        #region Properties

        [DataMember]
        public DateTime BackupDate { get; set; }

        public string CheckSum { get; set; }

        public bool FileExists
        {
            get
            {
                if (this.FileSpace.Length > 1)
                    return FileHelper.FileExists(string.Format(@"\\{0}{1}", this.FileSpace, this.FullName), true);
                else
                    return FileHelper.FileExists(string.Format(@"{0}:{1}", this.FileSpace, this.FullName), true);
            }
        }

        [DataMember]
        public string FileSpace
        {
            get
            {
                if (string.IsNullOrEmpty(this._fileSpace))
                    if (this.Hl != null && this.Hl.Length != 0)
                        return this.Hl[0].ToString();
                    else
                        return string.Empty;
                else
                    return this._fileSpace;
            }
            set
            {
                // Null or empty values are ignored, so whatever _fileSpace already holds is kept,
                // including a host taken from Hl.
                if (!string.IsNullOrEmpty(value))
                {
                    _fileSpace = value;
                }
            }
        }

        public string FullName
        {
            // Plain concatenation: the separator between the parts is the one Hl always ends with.
            get { return string.Format("{0}{1}", this.Hl, this.Ll); }
        }

        public string FullNameWithDrive
        {
            get
            {
                // For example, Hl \data\ and Ll a.txt give C:\data\a.txt for FileSpace C, and
                // \\srv\data\a.txt for FileSpace srv.
                if (this.FileSpace.Length > 1)
                    return string.Format(@"\\{0}{1}", this.FileSpace, this.FullName);
                else
                    return string.Format(@"{0}:{1}", this.FileSpace, this.FullName);
            }
        }

        [DataMember]
        public string Hl
        {
            get { return this._hl; }
            protected set
            {
                _hl = value;
                // For a value that DirectoryHelper recognises as a share path, the host moves to
                // _fileSpace and only the directory part stays in Hl.
                if (DirectoryHelper.IsValidSharePathPattern(_hl))
                {
                    _fileSpace = DirectoryHelper.GetHostFromUncPath(_hl);
                    _hl = DirectoryHelper.GetDirectoryFromUncPath(_hl);
                }
                // The separator is appended whenever it is missing, so \data becomes \data\.
                if (!_hl.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    _hl += Path.DirectorySeparatorChar;
            }
        }

        [DataMember]
        public bool IsDeleted { get; set; }

        [DataMember]
        public bool IsFile { get; set; }
        [DataMember]
        public string Ll { get; set; }

        public string MgmtClass { get; set; }

        [DataMember]
        public long Size { get; set; }
        /// <summary>
        /// Always the TsmObject's raw BackupDate, whereas BackupDate may come from ObjInfo.
        /// </summary>
        [DataMember]
        public DateTime TsmBackupDate { get; set; }

        #endregion
    }
}
