/*
 * A user entry meant for data binding: each setter on the backed properties raises change
 * notification through PropertyChangedNotifier. FirstName and LastName also notify DisplayName,
 * which is computed from them. Server fields map to camel-case JSON keys, while UserPhoto and
 * IsChecked have no JsonProperty name.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    [DataContract]
    public class TallatixUserListRecordForDevice : PropertyChangedNotifier, IEquatable<TallatixUserListRecordForDevice>
    {
        /// <summary>
        /// A plain auto-property, unlike the others, so changing it raises no notification.
        /// </summary>
        [DataMember]
        public string photoMD5 { get; set; }

        private string _companyRole;
        [JsonProperty("companyRole")]
        [DataMember]
        public string CompanyRole
        {
            get
            {
                return _companyRole;
            }
            set
            {
                // Stores the value and then notifies on every assignment, even when the value is
                // unchanged; the other setters follow the same pattern.
                _companyRole = value;
                RaisePropertyChanged(nameof(CompanyRole));
            }
        }

        private string _firstName;
        [JsonProperty("firstName")]
        [DataMember]
        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                _firstName = value;
                RaisePropertyChanged(nameof(FirstName));
                // DisplayName has no setter of its own, so the name setters must announce it;
                // without this a bound display name would stay stale.
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        private string _guid;
        [JsonProperty("guid")]
        [DataMember]
        public string Guid
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
                RaisePropertyChanged(nameof(Guid));
            }
        }

        private string _lastName;
        [JsonProperty("lastName")]
        [DataMember]
        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                _lastName = value;
                RaisePropertyChanged(nameof(LastName));
                // Mirrors the FirstName setter so DisplayName stays current when only the last
                // name changes.
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        private byte[] _userPhoto;
        [DataMember]
        public byte[] UserPhoto
        {
            get
            {
                return _userPhoto;
            }
            set
            {
                // The array reference is stored as given.
                _userPhoto = value;
                RaisePropertyChanged(nameof(UserPhoto));
            }
        }

        private bool _isChecked;
        /// <summary>
        /// A DataMember with no JSON key mapping, notifying like the other backed properties.
        /// </summary>
        [DataMember]
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                RaisePropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// JsonIgnore keeps this derived value out of JSON; a null first name reads as " Doe" and a
        /// null last name as "Jane ".
        /// </summary>
        [JsonIgnore]
        public string DisplayName { get { return FirstName + " " + LastName; } }

        /// <summary>
        /// The IEquatable overload compares first name, last name and guid only, ignoring
        /// CompanyRole, photo and IsChecked; expects a non-null other.
        /// </summary>
        public bool Equals(TallatixUserListRecordForDevice other)
        {
            return FirstName == other.FirstName && LastName == other.LastName && Guid == other.Guid;
        }
    }
}
