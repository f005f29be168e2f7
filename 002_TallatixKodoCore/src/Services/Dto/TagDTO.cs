/*
 * Tag model that raises property-change notifications: each setter stores its value and then calls
 * RaisePropertyChanged. IsEditVisible, IsUserScoper and OldName are excluded from JSON.
 * ToTagEditDTO copies the name, description and scope into the smaller edit payload.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare;
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class TagDTO : PropertyChangedNotifier
    {
        private string _description;
        private string _guid;
        private bool _isEditVisible;
        private string _name;
        private NameAndGuidListRecord _owner;
        private TagScope _scope;
        
        [JsonProperty("description")]
        public string Description
        {
            get { return _description; }
            set { _description = value; RaisePropertyChanged(nameof(Description)); }
        }

        [JsonProperty("guid")]
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; RaisePropertyChanged(nameof(Guid)); }
        }

        [JsonIgnore]
        public bool IsEditVisible
        {
            get { return _isEditVisible; }
            set { _isEditVisible = value; RaisePropertyChanged(nameof(IsEditVisible)); }
        }

        [JsonIgnore]
        public bool IsUserScoper
        {
            get
            {
                if (Scope == TagScope.USER)
                {
                    return true;
                }
                return false;
            }
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // OldName follows Name only while IsEditVisible is false, so during an edit it
                // keeps the earlier name; e.g. "Work" stays in OldName while Name becomes "Jobs".
                if (!IsEditVisible) OldName = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        [JsonIgnore]
        public string OldName { get; set; } = "";

        [JsonProperty("owner")]
        public NameAndGuidListRecord Owner
        {
            get { return _owner; }
            set { _owner = value; RaisePropertyChanged(nameof(Owner)); }
        }

        [JsonProperty("scope")]
        public TagScope Scope
        {
            get { return _scope; }
            // Also raises IsUserScoper, because that computed property reads Scope.
            set { _scope = value; RaisePropertyChanged(nameof(Scope)); RaisePropertyChanged(nameof(IsUserScoper)); }
        }

        public TagEditDTO ToTagEditDTO()
        {
            return new TagEditDTO() { Name = Name, Description = Description, Scope = Scope };
        }
    }
}
