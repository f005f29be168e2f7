/*
 * Maps a protected object's JSON search record and turns it into an Element. ToElement builds the
 * Element once through ToElementHelper and caches it in _element, so later edits to this object's
 * properties are not reflected. The helper takes one of two paths. With no LastVersion the record
 * becomes a directory entry. Otherwise the fields come from LastVersion, and Type decides how Rel,
 * DisplayName and Extension are set, in some cases by parsing the version's metadata as JSON.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectDetailsSearchResponse
    {
        /// <summary>
        /// Hash code given to each Element built from a record that has no LastVersion.
        /// </summary>
        public static readonly string DirectoryHashCode = "d41d8cd98f00b204e9800998ecf8427e";
        [JsonProperty(PropertyName = "contactAccountType")]
        public string ContactAccountType { get; set; }
        [JsonProperty(PropertyName = "containerId")]
        public string ContainerId { get; set; }
        [JsonProperty(PropertyName = "deleted")]
        public bool? Deleted { get; set; }
        [JsonProperty(PropertyName = "device")]
        public NameAndGuidListRecord Device { get; set; }
        [JsonProperty(PropertyName = "directory")]
        public string Directory { get; set; }
        [JsonProperty(PropertyName = "externalSourceId")]
        public string ExternalSourceId { get; set; }
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool? Hidden { get; set; }
        [JsonProperty(PropertyName = "lastVersion")]
        public ProtectedObjectVersionDetailsSearchResponse LastVersion { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "parent")]
        public NameAndGuidListRecord Parent { get; set; }
        [JsonProperty(PropertyName = "share")]
        public NameAndGuidListRecord Share { get; set; }
        [JsonProperty(PropertyName = "tags")]
        public List<NameAndGuidListRecord> Tags { get; set; }
        [JsonProperty(PropertyName = "type")]
        public ElementType? Type { get; set; }
        [JsonProperty(PropertyName = "user")]
        public NameAndGuidListRecord User { get; set; }
        [JsonProperty(PropertyName = "versions")]
        public List<ProtectedObjectVersionListRecordSearchResponse> Versions { get; set; }

        /// <summary>
        /// Both paths need Deleted to have a value, because Deleted.Value throws
        /// InvalidOperationException on null. User must be non-null so that User.guid can be read.
        /// </summary>
        private Element ToElementHelper()
        {
            var element = new Element
            {
                Deleted = Deleted.Value,
                Directory = this.Directory,
                ExternalSourceId = this.ExternalSourceId,
                MyKodoGuid = this.User.guid
            };
            // With no version, the record is shaped as a directory: FileId takes the object's own
            // Guid, Guid stays null, times and size are zero, and Rel is DIRECTORY. Name gets a
            // leading dot while DisplayName keeps the bare name, so "Photos" gives Name ".Photos"
            // and DisplayName "Photos".
            if (this.LastVersion == null)
            {
                element.CreationTime = 0;
                element.ElementSize = 0;
                element.FileId = this.Guid;
                element.Guid = null;
                element.HashCode = DirectoryHashCode;
                element.LastWriteTime = 0;
                element.Name = "." + this.Name;
                element.Rel = ElementType.DIRECTORY;
                element.DisplayName = this.Name;
                element.Extension = null;
            }
            else
            {
                // CreationDate, FileSize and LastWriteDate must all have values here. Both dates
                // are divided by 1000 using integer division, so 1234567 becomes 1234. FileId and
                // Guid both take the version guid.
                element.CreationTime = this.LastVersion.CreationDate.Value / 1000;
                element.ElementSize = this.LastVersion.FileSize.Value;
                element.FileId = this.LastVersion.Guid;
                element.Guid = this.LastVersion.Guid;
                element.HashCode = this.LastVersion.HashCode;
                element.LastWriteTime = this.LastVersion.LastWriteDate.Value / 1000;
                element.Name = this.Name;
                element.Metadata = this.LastVersion.Metadata;
                // The URL is "res/" followed by the lowercased Type name and the encoded Directory
                // + "/" + Name. For example, Type FILE, Directory "/docs" and Name "a.txt" give
                // "res/file" followed by StringsUtils.RawUrlEncode("/docs/a.txt").
                element.Url = "res/" + this.Type.Value.ToString().ToLower() + StringsUtils.RawUrlEncode(element.Directory + "/" + element.Name);
                UrlBuilder builder = new UrlBuilder(element.Url);
                // The query parameter carries CreationTime, already divided by 1000, not
                // LastWriteTime.
                builder.AddParam(QueryStringKey.LAST_MODIFIED_DATE, element.CreationTime.ToString());
                element.Url = builder.Build();
                if (this.Type != null)
                {
                    switch (this.Type.Value)
                    {
                        // Plain types copy Type into Rel and Name into DisplayName, and leave
                        // Extension unset.
                        case ElementType.CONTACT:
                        case ElementType.CALENDAR:
                        case ElementType.FILE:
                        case ElementType.DIRECTORY:
                        case ElementType.THUMBNAIL:
                        case ElementType.METADATA:
                        case ElementType.LOGS:
                            {
                                element.Rel = this.Type.Value;
                                element.DisplayName = this.Name;
                                break;
                            }
                        // The version's Metadata.Value is parsed as calendar JSON, so
                        // LastVersion.Metadata must be non-null. Rel, DisplayName and Extension
                        // "json" are set only when the parse yields a Name; otherwise they keep
                        // the Element's defaults.
                        case ElementType.OFFICE365_CALENDAR:
                            {
                                CalendarMetadata metadata = JsonConvert.DeserializeObject<CalendarMetadata>(this.LastVersion.Metadata.Value);
                                if (metadata?.Name != null)
                                {
                                    element.Rel = this.Type.Value;
                                    element.DisplayName = metadata.Name;
                                    element.Extension = "json";
                                }

                                break;
                            }
                        case ElementType.OFFICE365_CALENDAR_EVENT:
                            {
                                // Same pattern as the calendar case, but keyed on Subject, and a
                                // found event gets the extension "ics".
                                CalendarEventMetadata metadata = JsonConvert.DeserializeObject<CalendarEventMetadata>(this.LastVersion.Metadata.Value);
                                if (metadata?.Subject != null)
                                {
                                    element.Rel = this.Type.Value;
                                    element.DisplayName = metadata.Subject;
                                    element.Extension = "ics";
                                }

                                break;
                            }
                        case ElementType.CONTACT_V2:
                            {
                                // Any non-null contact metadata is accepted.
                                ContactV2Metadata metadata = JsonConvert.DeserializeObject<ContactV2Metadata>(this.LastVersion.Metadata.Value);
                                if (metadata != null)
                                {
                                    element.Rel = this.Type.Value;
                                    // string.Join keeps an empty slot for each null part, so Ann,
                                    // null and Lee give "Ann  Lee" with two spaces.
                                    element.DisplayName = string.Join(" ", metadata.GivenName, metadata.MiddleName, metadata.Surname);
                                    element.Extension = "json";
                                }

                                break;
                            }
                        case ElementType.EMAIL:
                            {
                                // Unlike the event case, only the metadata object has to be
                                // non-null. DisplayName can therefore end up null when Subject is
                                // missing.
                                EmailMetadata metadata = JsonConvert.DeserializeObject<EmailMetadata>(this.LastVersion.Metadata.Value);
                                if (metadata != null)
                                {
                                    element.Rel = this.Type.Value;
                                    element.DisplayName = metadata.Subject;
                                    element.Extension = "eml";
                                }

                                break;
                            }
                        // Any ElementType value not listed above throws NotSupportedException
                        // naming the type.
                        default:
                            throw new NotSupportedException(this.Type + " is not supported");
                    }
                }
                else
                {
                    throw new ArgumentException("Type cannot be null");
                }


            }
            return element;
        }
        /// <summary>
        /// The first call builds the Element, and every later call returns that same instance. If
        /// the helper throws, nothing is cached and the next call tries again.
        /// </summary>
        public Element ToElement()
        {
            if (_element == null)
                _element = ToElementHelper();
            return _element;
        }
        private Element _element;
    }
}
