/*
 * Holds one client's backup configuration and decides, path by path, whether a file or directory
 * falls under its include and exclude rules. All rules live in the persisted IncludesExcludes
 * list, and Included and Excluded rebuild filtered read-only views of it on every read. Each check
 * tests plain rules first and then the rules that GetIncludeExcludeSpecialDirectory expands from
 * special-directory patterns. IsFileIncluded calls IsFileExcluded once an include rule matches, so
 * an exclusion overrides an inclusion. Initialize sets the defaults both at construction and
 * before data-contract deserialization, and the password is held as a SecureString that the
 * Password property encrypts on read and decrypts on write.
 */
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Model.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Text.RegularExpressions;

// ReSharper disable CanBeReplacedWithTryCastAndCheckForNull

namespace Tallatix.Kodo.Core.Model.Configuration
{
    [Serializable]
    [DataContract]
    public class Settings : DomainEntity, IPersistentDomainEntity
    {
        private const int _maxSessionAvailable = 10;

        /// <summary>
        /// Backing field for TempDirectory; IsFileExcluded treats every file below this directory
        /// as excluded.
        /// </summary>
        private string _tempDirectory;

        public Settings()
        {
            // Defaults are set here and again in SetValuesOnDeserializing, because a data-contract
            // deserializer does not run this constructor.
            Initialize();
        }

        public IList<string> GetIncludedNetworkShares()
        {
          // Keeps only include rules whose Path fits the network share pattern, and returns their
          // RootDirectorySearchPath rather than their Path.
          return Included.Where(i => DirectoryHelper.IsValidSharePathPattern(i.Path)).Select(i => i.RootDirectorySearchPath).ToList();
        }

        public string GetPassword()
        {
            // Returns the plain text of SecurePassword, while the Password property returns the
            // encrypted form.
            return Encryption.ToInsecureString(SecurePassword);
        }

        public bool IsDirectoryExcluded(string directory)
        {
            // Plain rules are tested first and special-directory rules are skipped, because their
            // Path is a pattern; those rules are tested next through the directories that
            // GetIncludeExcludeSpecialDirectory expands from them.
            var dirResult = Excluded.Any(d => !d.IsSpecialDirectoryPattern && DirectoryHelper.IsSubdirectory(directory, d.Path));

            if (!dirResult)
            {
                dirResult = Excluded.SelectMany(f => f.GetIncludeExcludeSpecialDirectory()).Any(d => DirectoryHelper.IsSubdirectory(directory, d.Path));
            }

            return dirResult;
        }

        public bool IsDirectoryIncluded(string directory)
        {
            // Runs the same two-pass test as IsDirectoryExcluded, against the include rules.
            var dirResult = Included.Any(d => !d.IsSpecialDirectoryPattern && DirectoryHelper.IsSubdirectory(directory, d.Path));

            if (!dirResult)
            {
                dirResult = Included.SelectMany(f => f.GetIncludeExcludeSpecialDirectory()).Any(d => DirectoryHelper.IsSubdirectory(directory, d.Path));
            }

            return dirResult;
        }

        public bool IsFileExcluded(string path)
        {
            try
            {
                var fileInfo = new FileInfo(path);

                // Reading Length throws for a missing file, and the catch below turns that into an
                // exclusion; an empty file is excluded as well.
                if (fileInfo.Length == 0) return true;

                // A FileSizeLimit of zero or less turns the size check off; with a limit of 1000,
                // a 1500-byte file is excluded and a 1000-byte file is not.
                if (FileSizeLimit > 0 && fileInfo.Length > FileSizeLimit) return true;
                if (fileInfo.Name.StartsWith("~") ||
                    fileInfo.DirectoryName.Length > 248) return true;
                if (fileInfo.Name.Equals("Thumbs.db", StringComparison.CurrentCultureIgnoreCase)) return true;
                var directory = Path.GetDirectoryName(path);
                // Files below a fixed path under ApplicationConfigurationManager.AppData, or below
                // TempDirectory, are excluded whatever the rules say.
                if (DirectoryHelper.IsSubdirectory(directory,
                    ApplicationConfigurationManager.AppData + @"\...\") ||
                    DirectoryHelper.IsSubdirectory(directory, TempDirectory))
                    return true;


                // Gathers each exclude rule that covers the file's directory, plain rules first
                // and then expanded special-directory rules; ToList builds the list once, so Count
                // and Any below do not run the queries again.
                var list = Excluded.Where(d => !d.IsSpecialDirectoryPattern && DirectoryHelper.IsSubdirectory(fileInfo.DirectoryName, d.Path));

                list = list.Concat(Excluded.SelectMany(f => f.GetIncludeExcludeSpecialDirectory()).Where(d => DirectoryHelper.IsSubdirectory(fileInfo.DirectoryName, d.Path))).ToList();

                // When no exclude rule covers the directory, the file is not excluded.
                if (list.Count() == 0)
                    return false;

                // The pattern matches a rule extension ending in the file's extension; for ".txt"
                // it matches "*.txt". As in the include check, letter case is ignored.
                var pattern = Regex.Escape(fileInfo.Extension) + "$";

                // A covering rule excludes the file only if one of its extensions is "*.*" or ends
                // in the file's extension; a file without an extension can match only "*.*".
                return list.Any(d => d.Extensions.Any(e => e.Extension.Equals("*.*") || (!string.IsNullOrEmpty(fileInfo.Extension) && Regex.IsMatch(e.Extension, pattern, RegexOptions.IgnoreCase))));
            }
            catch (PathTooLongException)
            {
                // Any failure while inspecting the file, including a path that is too long, counts
                // as excluded.
                return true;
            }
            catch
            {
                return true;
            }
        }

        public bool IsFileIncluded(string path)
        {
            IncludeExclude includeExclude;
            // Convenience overload that discards the matching rule.
            return IsFileIncluded(path, out includeExclude);
        }

        public bool IsFileIncluded(string path, out IncludeExclude includeExclude)
        {
            // Stays null unless the method returns true.
            includeExclude = null;

            if (DriveHelper.IsMappedNetworkDrive(path))
            {
                // A mapped drive letter is rewritten to its UNC form, so the path can match rule
                // paths that UpdateNetworkSharePaths stored in that same form.
                path = DirectoryHelper.GetUNCPath(path);
            }

            // Skip(1) drops the first segment, which is the drive (for example "C:") or the empty
            // piece before a leading separator, so only folder and file names are screened below.
            var pathParts = path.Split(Path.DirectorySeparatorChar).Skip(1).ToList();

            // Prevent shared network trick
            if (pathParts.Any(d => d.Contains('?')) ||
                pathParts.Any(d => d.Contains('*')) ||
                pathParts.Any(d => d.Contains('<')) ||
                pathParts.Any(d => d.Contains('>')) ||
                pathParts.Any(d => d.Contains('|')) ||
                pathParts.Any(d => d.Contains('"')) ||
                pathParts.Any(d => d.Contains('\\')) ||
                pathParts.Any(d => d.Contains('/')))
                return false;

            try
            {
                var ext = Path.GetExtension(path);
                var directory = Path.GetDirectoryName(path);
                // As in IsFileExcluded, plain include rules covering the directory are gathered
                // first, followed by the expanded special-directory rules.
                var list = Included.Where(d => !d.IsSpecialDirectoryPattern && DirectoryHelper.IsSubdirectory(directory, d.Path));

                list = list.Concat(Included.SelectMany(f => f.GetIncludeExcludeSpecialDirectory()).Where(d => DirectoryHelper.IsSubdirectory(directory, d.Path))).ToList();

                if (list.Count() == 0)
                    return false;

                // For "C:\Docs\a.PDF" the pattern is "\.PDF$", which matches a rule extension
                // "*.pdf" because case is ignored; a file without an extension leaves ext empty
                // and can match only "*.*".
                var pattern = Regex.Escape(ext) + "$";

                if (list.Any(d => d.Extensions.Any(e => e.Extension.Equals("*.*") ||
                    (!string.IsNullOrEmpty(ext) && Regex.IsMatch(e.Extension, pattern, RegexOptions.IgnoreCase)))))
                {
                    // An exclusion overrides a matching include rule, so missing, empty or
                    // oversized files are rejected here too.
                    if (IsFileExcluded(path))
                    {
                        return false;
                    }
                    // Returns the first matching rule, so a plain rule wins over a
                    // special-directory rule that matches as well.
                    includeExclude = list.FirstOrDefault(d => d.Extensions.Any(e => e.Extension.Equals("*.*") ||
                        (!string.IsNullOrEmpty(ext) && Regex.IsMatch(e.Extension, pattern, RegexOptions.IgnoreCase))));
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // An I/O error counts as not included.
                return false;
            }
        }

        public bool IsFullDirectoryExcluded(string directory)
        {
            // A directory counts as fully excluded only when a covering exclude rule has an
            // extension whose Id is "*"; rules that exclude only some extensions do not count.
            var dirResult = Excluded
                   .Any(d => !d.IsSpecialDirectoryPattern && DirectoryHelper.IsSubdirectory(directory, d.Path) && d.Extensions.Any(e => e.Id.Equals("*")));

            if (!dirResult)
            {
                dirResult = Excluded
                   .SelectMany(f => f.GetIncludeExcludeSpecialDirectory())
                   .Any(d => DirectoryHelper.IsSubdirectory(directory, d.Path) && d.Extensions.Any(e => e.Id.Equals("*")));
            }

            return dirResult;
        }

        public bool AreKodoSettingsValid()
        {
            // Settings are valid only with a licence, with both ClientId and ClientSecret (checked
            // through AutoLoginEnable), and with OsUsername and UserGuid.
            if (!ValidLicence || !AutoLoginEnable)
            {
                return false;
            }
            if (string.IsNullOrEmpty(OsUsername)
                || string.IsNullOrEmpty(UserGuid))
                return false;

            return true;
        }

        public void Sync(bool isInSync)
        {
            // IsInSync has a private setter, so apart from Initialize, which resets it to null,
            // this is the only way to change it.
            IsInSync = isInSync;
        }

        public void UpdateNetworkSharePaths()
        {


            // Paths starting with a backslash are already in UNC form and special-directory
            // patterns are not real paths, so both are left as they are; only mapped drive letters
            // are rewritten.
            foreach (var includedNetworkShare in Included.Where(f => !f.Path.StartsWith(@"\") && !f.IsSpecialDirectoryPattern))
            {
                if (DriveHelper.IsMappedNetworkDrive(includedNetworkShare.Path))
                    includedNetworkShare.Path = DirectoryHelper.GetUNCPath(includedNetworkShare.Path);
            }

            foreach (var excludedNetworkShare in Excluded.Where(f => !f.Path.StartsWith(@"\")  && !f.IsSpecialDirectoryPattern))
            {
                if (DriveHelper.IsMappedNetworkDrive(excludedNetworkShare.Path))
                    excludedNetworkShare.Path = DirectoryHelper.GetUNCPath(excludedNetworkShare.Path);
            }
        }

        #region Fields

        [NotMapped]
        public bool AutoLoginEnable
        {
            // Derived from the stored credentials and not persisted.
            get { return !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret); }
        }

        [DataMember]
        public virtual BackupEmailSetting BackupEmailSetting { get; set; }

        /// <summary>
        /// Set to true if the data has to be deduplicated on the client side before the
        /// transfer to the master database
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool ClientDeduplication { get; set; }

        [DataMember]
        [StringLength(255)]
        public string ClientId { get; set; }

        [DataMember]
        [StringLength(255)]
        public string ClientSecret { get; set; }

        /// <summary>
        /// Set to true if the data should be compressed in the block before the transfer to the master database
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool Compression { get; set; }

        /// <summary>
        /// Set to true if the data have to be deduplicated server side on the master Database
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool Deduplication { get; set; }

        [DataMember]
        public string DeduplicationCachePath { get; set; }

        [DataMember]
        [DefaultValue(2048)]
        [Range(2, 2048)]
        public int DeduplicationCacheSize { get; set; }

        [DataMember]
        public string DeviceGuid { get; set; }

        [DataMember]
        public string Email { get; set; }

        public virtual EncryptionSettings EncryptionSettings { get; set; }

        [NotMapped]
        public IEnumerable<IncludeExclude> Excluded
        {
            get
            {
                // Each read builds a new read-only snapshot of the exclude entries, so new rules
                // must be added to IncludesExcludes itself.
                return new ReadOnlyCollection<IncludeExclude>(IncludesExcludes.Where(i => i.Type == IncludeExcludeEntryType.Exclude).ToList());
            }
        }

        [DataMember]
        public long FileSizeLimit { get; set; }

        [Key]
        [DataMember]
        public Guid Id { get; set; }

        [NotMapped]
        public IEnumerable<IncludeExclude> Included
        {
            get
            {
                // Builds the same kind of snapshot as Excluded, for include entries.
                return new ReadOnlyCollection<IncludeExclude>(IncludesExcludes.Where(i => i.Type == IncludeExcludeEntryType.Include).ToList());
            }
        }

        [DataMember]
        public virtual List<IncludeExclude> IncludesExcludes { get; set; }

        /// <summary>
        /// Null until Sync is called; Initialize resets it to null.
        /// </summary>
        [DataMember]
        public bool? IsInSync { get; private set; }

        [NotMapped]
        public bool IsValid
        {
            get
            {
                // Password counts as present only when SecurePassword is set and its encrypted
                // form is not empty.
                return !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password) &&
                       !string.IsNullOrEmpty(KodoServer) && !string.IsNullOrEmpty(NodeName) &&
                       !string.IsNullOrEmpty(Server);
            }
        }

        [DataMember]
        [StringLength(255)]
        public string KodoServer { get; set; }

        [DataMember]
        public string Language { get; set; }

        [NotMapped]
        public DateTime? LastBackupDone { get; set; }

        [DataMember]
        public int MaxSessions { get; set; }

        [DataMember]
        public long MaxTempSize { get; set; }

        [DataMember]
        public DateTime ModificationDate { get; set; }

        [DataMember]
        public string MyKodoDirectory { get; set; }

        [DataMember]
        public bool MyKodoEnabled { get; set; }

        [DataMember]
        public virtual MyKodoSettings MyKodoSettings { get; set; }

        [DataMember]
        [StringLength(64)]
        public string NodeName { get; set; }

        [DataMember]
        [StringLength(255)]
        public string OsUsername { get; set; }

        [DataMember]
        [StringLength(1024)]
        public string Password
        {
            // The stored value is the encrypted form of SecurePassword, or empty when none is set;
            // assigning a value decrypts it back into SecurePassword.
            get { return SecurePassword == null ? string.Empty : Encryption.EncryptString(SecurePassword); }
            set { SecurePassword = Encryption.DecryptString(value); }
        }

        [DataMember]
        public bool PolicyModificationAllowed { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public long QuotaSize { get; set; }

        [DataMember]
        public bool RememberPassword { get; set; }

        [NotMapped]
        public SecureString SecurePassword { get; set; }

        [DataMember]
        [StringLength(255)]
        public string Server { get; set; }

        [DataMember]
        [StringLength(256)]
        public string TempDirectory
        {
            get { return this._tempDirectory; }
            set
            {
                this._tempDirectory = value;
            } 
        }

        [DataMember]
        [StringLength(255)]
        public string Token { get; set; }

        [DataMember]
        public long? TsmSslCertTs { get; set; }

        [DataMember]
        public bool UseKodoAPI { get; set; }

        [DataMember]
        public string UserFullName { get; set; }

        [DataMember]
        public string UserGuid { get; set; }

        [DataMember]
        [StringLength(255)]
        public string UserName { get; set; }

        [DataMember]
        [Column(TypeName = "image")]
        public byte[] UserPhoto { get; set; }

        [DataMember]
        public string UserPhotoHash { get; set; }

        [DataMember]
        public bool UseVpn
        {
            get;
            set;
        }

        [DataMember]
        public bool ValidLicence
        {
            get; set;
        }

        #endregion Fields

        #region Others

        /// <summary>
        /// Called before the object is deserialized; restores the default values.
        /// </summary>
        /// <param name="context">The context of the serialization.</param>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            // The deserializer does not call the constructor, so the defaults are set here first
            // and values from the stream then overwrite them.
            Initialize();
        }

        private void Initialize()
        {
            IsInSync = null;
            Port = 1500;
            MaxSessions = 4;
            ClientDeduplication = false;
            Deduplication = false;
            DeduplicationCachePath = string.Format(@"{0}\App_Data\", ApplicationConfigurationManager.AppData);
            // 2048 matches the DefaultValue attribute and is the upper bound of the Range on
            // DeduplicationCacheSize.
            DeduplicationCacheSize = 2048;
            ModificationDate = DateTime.Now;
            // A new empty list, so Included and Excluded have a source to filter.
            IncludesExcludes = new List<IncludeExclude>();
            ValidLicence = false;
            MyKodoEnabled = false;
            LastBackupDone = null;
        }

        #endregion Others
    }
}
