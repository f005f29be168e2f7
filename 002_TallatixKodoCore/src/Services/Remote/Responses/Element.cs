/*
 * Holds a stored element (file, directory, calendar, contact, email and other types) as returned
 * by the remote API, with helpers that turn its server-side path and timestamps into local forms.
 * The element type is kept twice: Rel as the enum and StringType as the JSON "rel" string, and
 * each setter updates the other. ElementType and DisplayNameByMetadata refine Rel and DisplayName
 * using the name, size, hash code and JSON metadata. Reading DisplayNameByMetadata can also set
 * Extension.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// element representation
    public class Element
    {
        /// copy values from other element
        /// <param name="ToCopy">copy values from this element</param>
        public void CopyValue(Element ToCopy)
        {
            // Assigning Rel also refreshes the string form, so the two stay in step on the copy.
            // DiskPath, Extension, ExternalSourceId, Metadata, Thumbnail and ThumbnailContent are
            // not copied and keep this instance's values.
            this.Rel = ToCopy.Rel;
            this.Url = ToCopy.Url;
            this.DisplayName = ToCopy.DisplayName;
            this.Name = ToCopy.Name;
            this.Directory = ToCopy.Directory;
            this.HashCode = ToCopy.HashCode;
            this.ElementSize = ToCopy.ElementSize;
            this.LastWriteTime = ToCopy.LastWriteTime;
            this.CreationTime = ToCopy.CreationTime;
            this.Deleted = ToCopy.Deleted;
            this.Guid = ToCopy.Guid;
            this.FileId = ToCopy.FileId;
            this.MyKodoGuid = ToCopy.MyKodoGuid;
            this.MyKodoShareGuid = ToCopy.MyKodoShareGuid;
        }

        /// get creation date time
        /// <returns>value as a datetime</returns>
        public DateTime GetCreationTime()
        {
            // A null creation time is passed to the helper as 0 seconds, so callers get the
            // helper's result for zero instead of a null error.
            return DateTimeHelper.ConvertSecondsToDateTime(this.CreationTime ?? default(long));
        }

        /// filespace
        /// <returns>value as a string</returns>
        public string GetFilespace()
        {
            String filespace = "";
            // The filespace is found only when Directory contains ":/". Without it the result
            // stays an empty string.
            var indexOfTrueDir = Directory.IndexOf(":/");

            if (indexOfTrueDir > -1)
            {
                // Remove keeps the text before ":/", and its last character becomes the filespace.
                // Example: "/C:/Users/docs" has ":/" at index 2, Remove gives "/C", and the result
                // is "C".
                filespace = Directory.Remove(indexOfTrueDir);
                //Get only the varialbe without host and VSS os type. ex.   /var/tsm_data/C_/TestGet/Test1.txt  => C
                filespace = filespace[filespace.Length - 1].ToString();
            }
            return filespace;
        }
        /// get last write date time timestamp in seconds
        /// <returns>value as a datetime</returns>
        public DateTime GetLastWriteTime()
        {
            // As with creation time, a null value is converted as 0 seconds.
            return DateTimeHelper.ConvertSecondsToDateTime(this.LastWriteTime ?? default(long));
        }
        /// has thumbnail
        /// <returns>value as a boolean</returns>
        public bool HasThumbnail()
        {
            // Relies on ThumbnailSize, which counts only loaded ThumbnailContent bytes. An element
            // that has a Thumbnail string but no content reports false.
            if (ThumbnailSize > 0)
            {
                return true;
            }
            return false;
        }

        /// return relative path from root directory of computer
        /// <returns>returns relative path of this element</returns>
        public string ToDiskPath()
        {
            // Joins directory and name with a backslash, drops one leading slash, then turns every
            // forward slash into a backslash. Example: directory "/docs/a" and name "f.txt" give
            // "/docs/a\f.txt", then "docs/a\f.txt", then "docs\a\f.txt".
            String path = this.Directory + "\\" + this.Name;
            if (path.StartsWith("/"))
            {
                path = path.Remove(0, 1);
            }
            path = path.Replace("/", "\\");
            return path;
        }

        /// Creation time element
        public long? CreationTime { get; set; }

        /// deleted
        public bool Deleted { get; set; }
        /// directory
        public virtual string Directory { get; set; }
        /// disk path
        public string DiskPath { get; set; }
        /// display name
        public virtual string DisplayName { get; set; }

        /// display name
        [JsonIgnore]
        public string DisplayNameByMetadata
        {
            get
            {
                // DisplayName is the fallback when there is no metadata value or when the type
                // keeps its own name.
                var fileName = this.DisplayName;
                if (this.Metadata?.Value != null)
                {
                    // The plain types listed first keep DisplayName. Any type not listed,
                    // including NOT_DEFINED, makes the getter throw NotSupportedException when
                    // metadata is present, so a new ElementType value needs a case here.
                    switch (this.ElementType)
                    {
                        case ElementType.CONTACT:
                            break;
                        case ElementType.CALENDAR:
                            break;
                        case ElementType.FILE:
                            break;
                        case ElementType.DIRECTORY:
                            break;
                        case ElementType.THUMBNAIL:
                            break;
                        case ElementType.METADATA:
                            break;
                        case ElementType.LOGS:
                            break;
                        case ElementType.OFFICE365_CALENDAR:
                            // Metadata.Value holds JSON. Only a non-null calendar name replaces
                            // the display name, and Extension is set as a side effect of reading
                            // this property.
                            var calendarMetadata = JsonConvert.DeserializeObject<CalendarMetadata>(this.Metadata.Value);
                            if (calendarMetadata?.Name != null)
                            {
                                fileName = calendarMetadata.Name;
                                this.Extension = "json";
                            }

                            break;
                        case ElementType.OFFICE365_CALENDAR_EVENT:
                            var calendarEventMetadata = JsonConvert.DeserializeObject<CalendarEventMetadata>(this.Metadata.Value);
                            if (calendarEventMetadata?.Subject != null)
                            {
                                fileName = calendarEventMetadata.Subject;
                                this.Extension = "json";
                            }

                            break;
                        case ElementType.CONTACT_V2:
                            var contactV2Metadata = JsonConvert.DeserializeObject<ContactV2Metadata>(this.Metadata.Value);
                            if (contactV2Metadata != null)
                            {
                                // The three name parts are joined with single spaces, and a null
                                // part becomes an empty string. Example: "Ann", null, "Lee" gives
                                // "Ann  Lee" with two spaces.
                                fileName = string.Join(" ",
                                    new[]
                                        {
                                            contactV2Metadata.GivenName,
                                            contactV2Metadata.MiddleName,
                                            contactV2Metadata.Surname
                                        }
                                        );
                                this.Extension = "json";
                            }

                            break;
                        case ElementType.EMAIL:
                            var emailMetadata = JsonConvert.DeserializeObject<EmailMetadata>(this.Metadata.Value);
                            if (emailMetadata != null)
                            {
                                // Only the metadata object is checked here, not its subject. A
                                // null subject therefore replaces the display name with null while
                                // Extension becomes "eml".
                                fileName = emailMetadata.Subject;
                                this.Extension = "eml";
                            }

                            break;
                        default:
                            throw new NotSupportedException($"{this.ElementType} is not supported");
                    }
                }

                return fileName;
            }
        }
        /// file size
        public long ElementSize { get; set; }

        /// element type
        public ElementType ElementType
        {
            get
            {
                // A zero-byte FILE whose name starts with a dot is treated as a directory
                // placeholder unless it carries a hash code. Example: ".keep" with size 0 and an
                // empty hash gives DIRECTORY, while a hash other than the directory hash code
                // keeps FILE.
                if (this.Rel == ElementType.FILE && this.Name.StartsWith(".") && this.ElementSize == 0L)
                {
                    // The comparison ignores case, so the directory hash code in any letter case
                    // still gives DIRECTORY.
                    if (!string.IsNullOrEmpty(this.HashCode) && !this.HashCode.Equals(ProtectedObjectDetailsSearchResponse.DirectoryHashCode, StringComparison.InvariantCultureIgnoreCase))
                        return this.Rel;
                    return ElementType.DIRECTORY;
                }

                return this.Rel;
            }
        }

        /// element extension
        [JsonIgnore]
        public string Extension { get; set; }
        /// external source id
        public string ExternalSourceId { get; set; }
        /// file id
        public string FileId { get; set; }
        /// file guid
        public string Guid { get; set; }
        /// hash code
        public string HashCode { get; set; }

        /// hl
        public string Hl
        {
            get
            {
                var hl = Directory;
                if (hl.Contains(":/"))
                {
                    // Everything up to and including the colon of the first ":/" is dropped, and a
                    // trailing backslash is added. Example: "/C:/Users/docs" has prefix length 3,
                    // Remove gives "/Users/docs", and the result is "\Users\docs\".
                    int prefixLength = hl.IndexOf(":/") + 1;
                    hl = hl.Remove(0, prefixLength);
                }
                return hl.Replace("/", "\\") + "\\";
            }
        }
        /// last write time(time of updating file) element
        public virtual long? LastWriteTime { get; set; }
        /// file metadata
        public Metadata Metadata { get; set; }
        ///my kodo user guid
        public string MyKodoGuid { get; set; }
        /// element my kodo share guid
        public string MyKodoShareGuid { get; set; }
        /// element name
        public string Name { get; set; }
        
        /// type of element
        [JsonIgnore]
        public ElementType Rel
        {
            get { return _rel; }
            set
            {
                // Keeps the string form in step, so serialization writes the current enum name.
                _rel = value;
                _stringType = value.ToString();
            }
        }
        
        /// type as string; needed for conversion from string to enum
        [JsonProperty("rel")]
        public string StringType
        {
            get { return _stringType; }
            set
            {
                // The raw string is kept as received and serialized back unchanged. The enum is
                // parsed from it with NOT_DEFINED passed as the fallback value.
                _stringType = value;
                _rel = _stringType.ToEnum(ElementType.NOT_DEFINED);
            }
        }

        /// element thumbnail
        public string Thumbnail { get; set; }

        /// element thumbnail content
        public byte[] ThumbnailContent { get; set; }
        
        /// element thumbnail size
        public long ThumbnailSize
        {
            get
            {
                // The size comes from the loaded content bytes, not from the server. With no
                // content it is 0.
                if (ThumbnailContent != null)
                {
                    return ThumbnailContent.Length;
                }

                return 0L;
            }
        }
        /// element URL
        public string Url { get; set; }
        /// <summary>
        /// Backing fields shared by Rel and StringType. Each setter writes both fields, so either
        /// view stays current.
        /// </summary>
        private ElementType _rel;
        private string _stringType;
    }
}
