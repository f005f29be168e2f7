/*
 * Models one include or exclude rule: a path pattern with optional extensions, a rule type, a
 * management class and flags, stored in a table and sent over data contracts. A path may contain
 * %...% tokens, and GetIncludeExcludeSpecialDirectory resolves them into concrete rules using the
 * current user profile, the OS user name fetched through the API proxy, or system environment
 * expansion. Equals compares two saved entries by Id and otherwise compares content, and
 * GetHashCode follows that content. A trailing "\...\" marks a recursive rule, and
 * RootDirectorySearchPath cuts the path back to where the search starts.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Logging;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    /// <summary>
    /// Configuration entry. Each Excludes configuration consists of multiple entries. Each entry contains a file glob pattern that describes the inclusion/exclusion patterns.
    /// </summary>
    [Serializable]
    [Table("IncludesExcludes")]
    [DataContract]
    public class IncludeExclude : DomainEntity, IPersistentDomainEntity
    {
        public IncludeExclude()
        {
            Initialize();
        }

        public IncludeExclude(string directory, IncludeExcludeEntryType entryType, bool isCustom)
            : this()
        {
            // Leaves ExtensionType null and Extensions empty.
            Type = entryType;
            Path = directory;
            IsCustom = isCustom;
        }

        public IncludeExclude(string directory, IncludeExcludeEntryType entryType, string mgmtClass, bool isCustom)
            : this(directory, entryType, isCustom)
        {
            MgmtClass = mgmtClass;
        }

        public IncludeExclude(string directory, IncludeExtensionsType extensionType, bool isCustom)
            : this()
        {
            // Always creates an Include rule, whatever extension type is given.
            Type = IncludeExcludeEntryType.Include;
            Path = directory;
            ExtensionType = extensionType;
            IsCustom = isCustom;
        }

        public IncludeExclude(string directory, IncludeExcludeEntryType entryType, List<FileExtension> extensions)
            : this(directory, entryType, false)
        {
            // The given entries are copied into this entry's own list, so later changes to the
            // caller's list don't reach it; IsCustom is false.
            this.Extensions.AddRange(extensions);
        }

        /// <summary>
        /// Returns an empty list when nothing resolves, or one new entry with the tokens replaced;
        /// this entry itself is not changed. The checks run in order, so a path starting with
        /// %userprofile% takes the first branch even if it also contains %username%.
        /// </summary>
        public List<IncludeExclude> GetIncludeExcludeSpecialDirectory()
        {
            List<IncludeExclude> includeExcludes = new List<IncludeExclude>();

            if (IsUserProfileSpecialDirectory)
            {
                string pathInProfile = string.Empty;
                // Splitting on the leading token keeps what follows it: "%userprofile%\Docs\"
                // gives "" and "\Docs\", and "\Docs\" is appended to the profile path.
                string[] parts = Regex.Split(this.Path, @"^%[a-zA-Z]+%", RegexOptions.IgnoreCase);

                if (parts.Length > 1)
                {
                    pathInProfile = parts[1];
                }

                string currentUserPath = UserProfileHelper.Instance.GetCurrentUserProfilePath();

                if (!string.IsNullOrEmpty(currentUserPath))
                {
                    // MgmtClass is carried over here, and the new entry has IsCustom false.
                    includeExcludes.Add(new IncludeExclude(currentUserPath + pathInProfile, this.Type, this.Extensions) { MgmtClass = this.MgmtClass });
                }
            }
            else if (IsUserProfileNameSpecialDirectory)
            {
                Settings configuration;

                // Connects on each call and disposes the proxy before the result is used.
                using (var apiProxy = new ApiProxyService())
                {
                    apiProxy.Connect();
                    configuration = apiProxy.GetConfiguration();
                }

                if (configuration != null && !string.IsNullOrEmpty(configuration.OsUsername))
                {
                    // Every %letters% token is replaced with the user name, not just %username%:
                    // "C:\Users\%username%\Docs\" becomes "C:\Users\<name>\Docs\".
                    includeExcludes.Add(new IncludeExclude(Regex.Replace(this.Path, @"%[a-zA-Z]+%", configuration.OsUsername, RegexOptions.IgnoreCase), this.Type, this.Extensions));
                }
            }
            else
            {
                if (this.Path.Contains("%"))
                {
                    try
                    {
                        //expand using system expansion
                        string path = Environment.ExpandEnvironmentVariables(Path);

                        // The result is kept only if expansion changed the path and it forms a
                        // valid pattern; a path whose variables are all unknown comes back
                        // unchanged and adds nothing. Any exception leaves the list empty.
                        if (DirectoryHelper.IsValidPathPattern(path) && !path.Equals(Path))
                        {
                            includeExcludes.Add(new IncludeExclude(path, this.Type, this.Extensions));
                        }
                    }
                    catch
                    {
                        //Nothing to do
                    }
                }
            }

            return includeExcludes;
        }

        /// <summary>
        /// When both Ids are above zero, the Ids alone decide. Otherwise content decides: the path
        /// ignoring case, Type, MgmtClass and IsCustom must match, and the extension Ids must form
        /// the same set in both directions, ignoring order and repeats. So an unsaved entry with Id
        /// 0 equals a saved entry with the same content.
        /// </summary>
        public override bool Equals(object other)
        {
            IncludeExclude that = other as IncludeExclude;

            if (that != null)
            {
                if (that.Id == this.Id && that.Id > 0 && this.Id > 0)
                {
                    return true;
                }
                else if (that.Id != this.Id && that.Id > 0 && this.Id > 0)
                {
                    return false;
                }
                else if (that.Path.Equals(this.Path, StringComparison.OrdinalIgnoreCase) &&
                     that.Type == this.Type &&
                     that.MgmtClass == this.MgmtClass && 
                     that.IsCustom == this.IsCustom)

                {
                    
                    if (that.Extensions.Select(e => e.Id).Except(this.Extensions.Select(e => e.Id)).Count() == 0)
                    {
                        if (this.Extensions.Select(e => e.Id).Except(that.Extensions.Select(e => e.Id)).Count() == 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashed by content as Equals compares it (path in any letter case, each extension
            // once), also once saved, since Equals compares an unsaved entry with a saved one by
            // content.
            int aggregateExtensionHash = 0;

            if (this.Extensions.Count > 0)
            {
                aggregateExtensionHash = this.Extensions.Select(e => e.Id).Distinct().Select(id => id.GetHashCode()).Aggregate((x, y) => x ^ y);
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Path) ^ aggregateExtensionHash ^ this.Type.GetHashCode() ^ (this.MgmtClass != null ? this.MgmtClass.GetHashCode() : 0) ^ this.IsCustom.GetHashCode();
        }

        [OnDeserializing]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Gives Path and Extensions non-null values, which Equals, GetHashCode and the path
            // properties read without null checks.
            Path = string.Empty;
            Extensions = new List<FileExtension>();
        }

        public bool IsValid()
        {
            // Null or empty paths are invalid. UNC paths go through the share check, and
            // %-prefixed paths are expanded before the normal check.
            if (!string.IsNullOrEmpty(Path))
            {
                if (Path.StartsWith(@"\\"))
                {
                    return DirectoryHelper.IsValidSharePathPattern(Path);
                }
                else if (Path.StartsWith("%"))
                {
                    return DirectoryHelper.IsValidPathPattern(Environment.ExpandEnvironmentVariables(Path));
                }
                else
                {
                    return DirectoryHelper.IsValidPathPattern(Path);
                }
            }

            return false;
        }

        /// <summary>
        /// Identity column; Equals treats any value above zero as a saved row.
        /// </summary>
        [Key]
        [DataMember]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        private string _path;

        [DataMember]
        [StringLength(260)]
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }

        [DataMember]
        public virtual List<FileExtension> Extensions { get; set; }
        [DataMember]
        public IncludeExcludeEntryType Type { get; set; }
        /// <summary>
        /// Serialized, but not a column in this table.
        /// </summary>
        [NotMapped]
        [DataMember]
        public Guid? SettingsId { get; set; }
        [DataMember]
        public bool IsLocked { get; set; }
        [DataMember]
        public IncludeExtensionsType? ExtensionType { get; set; }
        [DataMember]
        [StringLength(50)]
        public string MgmtClass { get; set; }
        [DataMember]
        public bool IsCustom { get; set; }

        [NotMapped]
        public bool IncludeSubdirectories
        {
            // True only when the path ends with "\...\", as in "C:\Data\...\".
            get { return Regex.IsMatch(this.Path, @"\\\.\.\.\\$", RegexOptions.IgnoreCase); }
        }

        [NotMapped]
        public string RootDirectorySearchPath
        {
            get
            {
                // For "C:\Data\...\" the marker is at index 7, and the result is "C:\Data\" with
                // its backslash kept; a path without the marker is returned whole.
                int index = this.Path.IndexOf(@"\...\");

                if (index < 0)
                {
                    return this.Path;
                }

                return this.Path.Substring(0, index + 1);
            }
        }

        [NotMapped]
        public bool IsSpecialDirectoryPattern
        {
            get { return Regex.IsMatch(this.Path, @"%[a-zA-Z]+%", RegexOptions.IgnoreCase); }
        }

        [NotMapped]
        protected bool IsUserProfileSpecialDirectory
        {
            // Matches only at the start of the path, unlike the user name check below, which
            // matches anywhere.
            get { return Regex.IsMatch(this.Path, @"^%userprofile%", RegexOptions.IgnoreCase); }
        }

        [NotMapped]
        protected bool IsUserProfileNameSpecialDirectory
        {
            get { return Regex.IsMatch(this.Path, @"%username%", RegexOptions.IgnoreCase); }
        }
    }
}
