/*
 * Pairs a guid with a name, compares records by both fields, and turns a comma-separated name into
 * display text and initials. ToPresonInitial and DisplayName both split name on commas and reverse
 * the parts, so Doe,Jane reads as Jane Doe.
 */
using Tallatix.Kodo.Core.Infrastructure.DTO;
using System;
using System.Linq;

namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public class NameAndGuidListRecord : IEquatable<NameAndGuidListRecord>
    {
        public String guid { get; set; }

        public String name { get; set; }

        /// <summary>
        /// Equal only when both guid and name match by string equality; expects a non-null other,
        /// which is dereferenced directly.
        /// </summary>
        public bool Equals(NameAndGuidListRecord other)
        {
            if (guid == other.guid && name == other.name)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Null or non-record objects fail the pattern match and compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is NameAndGuidListRecord record && this.Equals(record);
        }

        /// <summary>
        /// A null guid or name counts as 0, as Equals allows null fields.
        /// </summary>
        public override int GetHashCode()
        {
            return ((guid?.GetHashCode() ?? 0) + (name?.GetHashCode() ?? 0));
        }

        /// <summary>
        /// Returns an empty PersonInitials when name is null or empty. Otherwise, for Doe,Jane the
        /// reversed parts are Jane and Doe, giving Initials JD and FullName "Jane Doe " with a
        /// trailing space.
        /// </summary>
        public PersonInitials ToPresonInitial()
        {
            PersonInitials personInitials = new PersonInitials();
            if (!string.IsNullOrEmpty(name))
            {
                var names = name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
                var index = 0;
                foreach (var fullNameElement in names)
                {
                    // Only the first two parts after reversal add an initial; any later parts
                    // still join FullName.
                    if (index < 2)
                        personInitials.Initials += fullNameElement.Trim()[0];
                    personInitials.FullName += fullNameElement + " ";
                    index++;
                }
                // IsSinglePerson and Guid are set only on this non-empty path.
                personInitials.IsSinglePerson = true;
                personInitials.Guid = guid;
            }
            return personInitials;
        }

        /// <summary>
        /// Computed from name, so it is kept out of JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DisplayName
        {
            get
            {
                string displayName = "";
                if (!string.IsNullOrEmpty(name))
                {
                    foreach (var nameWord in name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray())
                    {
                        displayName += nameWord + " ";
                    }
                }
                // Drops the trailing space left by the loop, so Doe,Jane yields "Jane Doe" and a
                // null name yields an empty string.
                displayName = displayName.Trim();
                return displayName;
            }
        }
    }
}
