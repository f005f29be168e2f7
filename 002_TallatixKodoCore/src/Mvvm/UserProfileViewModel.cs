/*
 * Fills the profile view from the local service. OnInitView loads the profile once, derives the
 * initials from the first and last name, and fetches the photo only when the one handed to the
 * constructor is missing or empty. ShowPhoto is computed from the photo bytes, so the view
 * switches between photo and initials as UserPhoto changes.
 */
using Serilog;
using System;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Services.Api;

namespace Tallatix.Kodo.Core.Mvvm
{
    /// <summary>
    /// The signed-in user's details from the server; the initials stand in for a missing photo.
    /// </summary>
    public class UserProfileViewModel : ViewModel
    {
        private string _companyRole;
        private string _email;
        private string _fullName;
        private string _initials;
        private string _phoneNumber;
        private byte[] _userPhoto;

        /// <summary>
        /// The photo may be null, in which case OnInitView tries to fetch one.
        /// </summary>
        public UserProfileViewModel(byte[] userPhoto)
        {
            UserPhoto = userPhoto;
        }

        public string CompanyRole
        {
            get { return _companyRole; }
            set
            {
                _companyRole = value;
                RaisePropertyChanged("CompanyRole");
            }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                RaisePropertyChanged("Email");
            }
        }

        public string FullName
        {
            get { return _fullName; }
            set
            {
                _fullName = value;
                RaisePropertyChanged("FullName");
            }
        }

        public string Initials
        {
            get { return _initials; }
            set
            {
                _initials = value;
                RaisePropertyChanged("Initials");
            }
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set
            {
                _phoneNumber = value;
                RaisePropertyChanged("PhoneNumber");
            }
        }

        public bool ShowPhoto
        {
            // Null and zero-length arrays both count as having no photo.
            get { return _userPhoto != null && _userPhoto.Length > 0; }
        }

        public byte[] UserPhoto
        {
            get { return _userPhoto; }
            set
            {
                _userPhoto = value;
                RaisePropertyChanged("UserPhoto");
                // ShowPhoto has no field of its own, so its change is raised here along with the
                // photo's.
                RaisePropertyChanged("ShowPhoto");
            }
        }

        protected override void OnInitView()
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    var profile = api.GetUserProfile();
                    if (profile == null)
                    {
                        // Without a profile, the fields stay unset and no photo is fetched.
                        return;
                    }

                    var initials = new PersonInitials(profile.FirstName, profile.LastName);
                    FullName = profile.UserFullName;
                    Initials = initials.Initials;
                    Email = profile.Email;
                    PhoneNumber = profile.PhoneNumber;
                    CompanyRole = profile.CompanyRole;

                    // The server photo is requested by the profile's Guid, and only when no photo
                    // is shown already and the Guid is non-empty.
                    if (!ShowPhoto && !string.IsNullOrEmpty(profile.Guid))
                    {
                        UserPhoto = api.GetUserPhoto(profile.Guid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; fields set before the failure keep their values.
                Log.Error(ex, "UserProfileViewModel OnInitView error:");
            }
        }
    }
}
