/*
 * Edits which content groups a backup policy includes (Desktop, My Documents, Office, Photo,
 * Music, Video and e-mail) and which file extensions belong to each group. Each group checkbox is
 * computed from the entries in Settings; setting it adds or removes a matching include entry. The
 * extension popup works on a per-type list copied from a shared master extension list. On close,
 * the popup's edits are merged back into that master list and the whole list is saved through
 * ApiProxyService. E-mail is handled by a child view model whose close event updates the e-mail
 * flags here.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class BackupPolicyApplicationsViewModel : ViewModel
    {
        /// <summary>
        /// Master list shared by every group and supplied by the caller. The close handler mutates
        /// it in place (retagging and appending) and saves it whole, so the caller's list sees
        /// those edits.
        /// </summary>
        private readonly List<FileExtension> _allAvailableFileExtensions;
        /// <summary>
        /// Type key of the group whose popup is open, set by OnEditApplicationExtensions.
        /// OnClosePopupClick reads it to know which tag to assign and which to clear, so the two
        /// commands must run in that order.
        /// </summary>
        private string _applicationTypeOpened;
        private BackupPolicyEmailViewModel _backupPolicyEmailViewModel;
        private ObservableCollection<FileExtension> _extensions;
        private bool _isApplicationExtensionsPopupVisible;
        private bool _isEmailApplicationsPopupVisible;
        private bool _isEmailChecked;
        private bool _isEmailSetToBackup;
        private ObservableCollection<string> _managmentClasses;
        private Settings _settings;

        public BackupPolicyApplicationsViewModel(Settings settings, List<FileExtension> allAvailableFileExtensions, List<string> managmentClasses)
        {
            // Settings must be assigned first, because the e-mail view model created below reads
            // Settings.BackupEmailSetting and Settings.PolicyModificationAllowed.
            Settings = settings;

            _allAvailableFileExtensions = allAvailableFileExtensions;
            // The bound collection is built from the caller's list, while the e-mail view model
            // below receives the original list object.
            _managmentClasses = new ObservableCollection<string>(managmentClasses);
            _extensions = new ObservableCollection<FileExtension>();

            EditApplicationExtensions = new RelayCommand<string>(OnEditApplicationExtensions);
            ClosePopupClick = new RelayCommand<object>(OnClosePopupClick, CanClosePopup);

            BackupPolicyEmailViewModel = new BackupPolicyEmailViewModel(Settings.BackupEmailSetting, Settings.PolicyModificationAllowed, managmentClasses);
            // Runs each time the e-mail popup reports closing. Setting IsEmailChecked to false at
            // the end also hides the e-mail popup, because that setter drives
            // IsEmailApplicationsPopupVisible.
            BackupPolicyEmailViewModel.OnClose += (o, e) =>
            {
                // After the e-mail popup closes, backup counts as set only when a client type
                // above zero was picked.
                IsEmailSetToBackup = Settings.BackupEmailSetting != null && Settings.BackupEmailSetting.ClientTypeId > 0;

                if (Settings.BackupEmailSetting != null)
                    Settings.BackupEmailSetting.IsCustom = true;
                IsEmailChecked = false;
            };

            // The lifted comparison yields false when BackupEmailSetting is null. For example, a
            // ClientTypeId of 0 gives false and 3 gives true.
            IsEmailSetToBackup = Settings.BackupEmailSetting?.ClientTypeId > 0;
        }

        /// <summary>
        /// Swaps in a new Settings object and pushes its e-mail part to the child view model.
        /// </summary>
        public void UpdateView(Settings settings)
        {
            Settings = settings;
            BackupPolicyEmailViewModel.UpdateView(settings.BackupEmailSetting);

            IsEmailSetToBackup = Settings.BackupEmailSetting?.ClientTypeId > 0;

            // The group checkboxes have no backing fields and are read straight from Settings, so
            // they must be re-announced for bindings to pick up the new Settings object.
            RaisePropertyChanged(nameof(IsDesktopChecked));
            RaisePropertyChanged(nameof(IsMyDocumentsChecked));
            RaisePropertyChanged(nameof(IsOfficeChecked));
            RaisePropertyChanged(nameof(IsEmailChecked));
            RaisePropertyChanged(nameof(IsPhotoChecked));
            RaisePropertyChanged(nameof(IsMusicChecked));
            RaisePropertyChanged(nameof(IsVideoChecked));
        }

        /// <summary>
        /// Enables the close command only when the DependencyObject passed as the command parameter
        /// passes IsValid. A parameter of any other type reaches IsValid as null.
        /// </summary>
        protected bool CanClosePopup(object obj)
        {
            return IsValid(obj as DependencyObject);
        }

        /// <summary>
        /// Hides the popup first, so it stays hidden even if the merge or save below throws.
        /// Exceptions are only logged.
        /// </summary>
        protected void OnClosePopupClick(object obj)
        {
            try
            {
                IsApplicationExtensionsPopupVisible = false;

                //Dodaje do listy wszystkich dostepnych wejsc, nowe wejscia ktore zostaly dodane z poziomu widoku extensionow
                foreach (var fe in Extensions)
                {
                    // Matches by Id. For example, with PHOTO open, a master list holding jpg and
                    // png tagged PHOTO, and a popup list of jpg and gif, jpg keeps PHOTO and gif
                    // is appended as PHOTO.
                    var exist = _allAvailableFileExtensions.FirstOrDefault(e => e.Id == fe.Id);
                    if (exist == null)
                    {
                        fe.Type = _applicationTypeOpened;
                        _allAvailableFileExtensions.Add(fe);
                    }
                    else
                    {
                        exist.Type = _applicationTypeOpened;
                    }
                }

                //Usunalem type lub odkaznalem type dla tych ktore nie sa juz w extensions
                foreach (var fe in _allAvailableFileExtensions.Where(e => e.Type == _applicationTypeOpened))
                {
                    // Continuing the example, png is still tagged PHOTO but no longer in the popup
                    // list, so its Type is cleared. It stays in the master list.
                    if (!Extensions.Any(e => e.Id == fe.Id))
                    {
                        fe.Type = null;
                    }
                }

                using (var proxy = new ApiProxyService())
                {
                    // Connect is called before saving. The entire master list is sent, not only
                    // the edited group.
                    proxy.Connect();

                    proxy.SaveFileExtensions(_allAvailableFileExtensions);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnClosePopupClick error: ");
            }
        }

        protected void OnEditApplicationExtensions(string type)
        {
            try
            {
                // Remembered for OnClosePopupClick, which tags and untags extensions with this
                // same key.
                _applicationTypeOpened = type;

                //Kopiuje by zmienic typ dla PoP-up widoku bez wplywu na model
                Extensions = new ObservableCollection<FileExtension>(_allAvailableFileExtensions
                    .Where(e => !string.IsNullOrEmpty(e.Type) && e.Type.Equals(type)));

                IsApplicationExtensionsPopupVisible = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnEditApplicationExtensions error: ");
            }
        }

        protected override void OnInitView()
        {
            // Runs when the view initialises, so the ExtensionType tags are in place before the
            // checkbox getters read them.
            UpdateIncludeExcludeExtensionTypesForGoSyncVersion();
        }

        /// <summary>
        /// Rebuilds the include entry each group would create and looks for an equal entry in
        /// Settings.Included, as decided by IncludeExclude.Equals. A match gets tagged with that
        /// group's ExtensionType, which is what the Is...Checked getters test. Entries with no
        /// match keep their current tag.
        /// </summary>
        protected void UpdateIncludeExcludeExtensionTypesForGoSyncVersion()
        {
            var basePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The same literal suffix is appended here as in the IsMyDocumentsChecked setter, so
            // the rebuilt entry is built the same way as one that setter creates.
            basePath += "\\...\\";

            //My Documents
            var includeMyDocs = new IncludeExclude(basePath, IncludeExcludeEntryType.Include, false);
            // Desktop and My Documents entries carry a single extension, the master entry whose Id
            // is "*". If none exists, FirstOrDefault adds null.
            includeMyDocs.Extensions.Add(_allAvailableFileExtensions.FirstOrDefault(e => e.Id.Equals("*")));

            var myDocs = Settings.Included.FirstOrDefault(i => i.Equals(includeMyDocs));

            if (myDocs != null)
                myDocs.ExtensionType = IncludeExtensionsType.MyDocuments;

            // Desktop
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            basePath += "\\...\\";

            var includeDesktop = new IncludeExclude(basePath, IncludeExcludeEntryType.Include, false);
            includeDesktop.Extensions.Add(_allAvailableFileExtensions.FirstOrDefault(e => e.Id.Equals("*")));

            var desktop = Settings.Included.FirstOrDefault(i => i.Equals(includeDesktop));

            if (desktop != null)
                desktop.ExtensionType = IncludeExtensionsType.Desktop;

            // Office
            var includeOffice = new IncludeExclude(@"*:\...\", IncludeExcludeEntryType.Include, false);
            // Office, Photo, Music and Video entries use a drive-wildcard path and every master
            // extension tagged with that group's key. A match therefore depends on the current
            // tagging of the master list.
            foreach (var extension in _allAvailableFileExtensions.Where(e => e.Type == "OFFICE"))
            {
                includeOffice.Extensions.Add(extension);
            }

            var officeApp = Settings.Included.FirstOrDefault(i => i.Equals(includeOffice));

            if (officeApp != null)
                officeApp.ExtensionType = IncludeExtensionsType.Office;


            // Photo
            var includePhoto = new IncludeExclude(@"*:\...\", IncludeExcludeEntryType.Include, false);
            foreach (var extension in _allAvailableFileExtensions.Where(e => e.Type == "PHOTO"))
            {
                includePhoto.Extensions.Add(extension);
            }

            var photo = Settings.Included.FirstOrDefault(i => i.Equals(includePhoto));

            if (photo != null)
                photo.ExtensionType = IncludeExtensionsType.Photo;


            // Music 
            var includeMusic = new IncludeExclude(@"*:\...\", IncludeExcludeEntryType.Include, false);
            foreach (var extension in _allAvailableFileExtensions.Where(e => e.Type == "MUSIC"))
            {
                includeMusic.Extensions.Add(extension);
            }

            var music = Settings.Included.FirstOrDefault(i => i.Equals(includeMusic));

            if (music != null)
                music.ExtensionType = IncludeExtensionsType.Music;

            // Video
            var includeVideo = new IncludeExclude(@"*:\...\", IncludeExcludeEntryType.Include, false);
            foreach (var extension in _allAvailableFileExtensions.Where(e => e.Type == "VIDEO"))
            {
                includeVideo.Extensions.Add(extension);
            }

            var video = Settings.Included.FirstOrDefault(i => i.Equals(includeVideo));

            if (video != null)
                video.ExtensionType = IncludeExtensionsType.Video;
        }

        #region Properties

        public BackupPolicyEmailViewModel BackupPolicyEmailViewModel
        {
            get { return _backupPolicyEmailViewModel; }
            set
            {
                _backupPolicyEmailViewModel = value;
                RaisePropertyChanged(nameof(BackupPolicyEmailViewModel));
            }
        }

        /// <summary>
        /// The Required attribute is checked through Validate in the setter. The regex check there
        /// adds a second error on the same property name.
        /// </summary>
        [Required(ErrorMessageResourceName = nameof(Resources.CannotBeEmpty),
            ErrorMessageResourceType = typeof(Resources))]
        public ObservableCollection<FileExtension> Extensions
        {
            get { return _extensions; }
            set
            {
                _extensions = value;
                RaisePropertyChanged(nameof(Extensions));
                // Base validation runs before the pattern check, so both results are reported for
                // the same assignment.
                Validate(nameof(Extensions));

                if (value != null && value.Count > 0)
                {
                    // Accepts "*.*" or "*." followed by one to six letters or digits, ignoring
                    // case. For example, "*.docx" and "*.MP3" pass, while "docx" and "*.torrent1"
                    // (eight characters after the dot) fail.
                    var extensionMatchingRegex = new Regex(@"^(\*\.\*)$|^(\*\.[a-zA-Z0-9]{1,6})$",
                        RegexOptions.IgnoreCase);
                    foreach (var e in value)
                    {
                        if (!extensionMatchingRegex.IsMatch(e.Extension))
                        {
                            // Reports only the first failing entry, using its string form, and
                            // stops checking the rest.
                            RaiseError(true, nameof(Extensions), $"{e} is invalid");
                            return;
                        }
                    }

                    // Clears the pattern error only after every entry has matched. A null or empty
                    // list skips this whole block.
                    RaiseError(false, nameof(Extensions), null);
                }
            }
        }

        public bool IsApplicationExtensionsPopupVisible
        {
            get { return _isApplicationExtensionsPopupVisible; }
            set
            {
                _isApplicationExtensionsPopupVisible = value;
                RaisePropertyChanged(nameof(IsApplicationExtensionsPopupVisible));
            }
        }

        public bool IsDesktopChecked
        {
            // True when any included entry carries the Desktop tag. A null ExtensionType counts as
            // false.
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.Desktop) == true); }
            set
            {
                if (value)
                {
                    // The existence check keeps repeated true assignments from adding duplicate
                    // Desktop entries.
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.Desktop))
                    {
                        var path = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}\...\";

                        // Built through an IncludeExclude constructor that takes the group tag
                        // directly, so the new entry is tagged immediately rather than waiting for
                        // the init-time matching.
                        var include = new IncludeExclude(path, IncludeExtensionsType.Desktop, true);
                        include.Extensions.Add(_allAvailableFileExtensions.FirstOrDefault(e => e.Id.Equals("*")));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    // Removes every Desktop-tagged entry, not only the first, so duplicates loaded
                    // from Settings are cleared too.
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.Desktop) == true);
                }

                RaisePropertyChanged(nameof(IsDesktopChecked));
            }
        }

        public bool IsEmailApplicationsPopupVisible
        {
            get { return _isEmailApplicationsPopupVisible; }
            set
            {
                _isEmailApplicationsPopupVisible = value;
                RaisePropertyChanged(nameof(IsEmailApplicationsPopupVisible));
            }
        }

        /// <summary>
        /// Checking or unchecking e-mail opens or closes the e-mail popup in the same step.
        /// IsEmailSetToBackup is recomputed from the current BackupEmailSetting whenever this flag
        /// changes.
        /// </summary>
        public bool IsEmailChecked
        {
            get { return _isEmailChecked; }
            set
            {
                _isEmailChecked = value;
                IsEmailApplicationsPopupVisible = value;

                IsEmailSetToBackup = Settings.BackupEmailSetting?.ClientTypeId > 0;

                RaisePropertyChanged(nameof(IsEmailChecked));
            }
        }

        /// <summary>
        /// Set only in code, from BackupEmailSetting.ClientTypeId being above zero, and separate
        /// from IsEmailChecked, which tracks whether the popup is open.
        /// </summary>
        public bool IsEmailSetToBackup
        {
            get { return _isEmailSetToBackup; }
            set
            {
                _isEmailSetToBackup = value;
                RaisePropertyChanged(nameof(IsEmailSetToBackup));
            }
        }

        public bool IsMusicChecked
        {
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.Music) == true); }
            set
            {
                if (value)
                {
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.Music))
                    {
                        var include = new IncludeExclude(@"*:\...\", IncludeExtensionsType.Music, true);
                        // Copies every master extension currently tagged "MUSIC". Later edits in
                        // the extension popup change the tags but do not alter extensions already
                        // in this entry.
                        include.Extensions.AddRange(_allAvailableFileExtensions.Where(e => e.Type == "MUSIC"));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.Music) == true);
                }

                RaisePropertyChanged(nameof(IsMusicChecked));
            }
        }

        public bool IsMyDocumentsChecked
        {
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.MyDocuments) == true); }
            set
            {
                if (value)
                {
                    // Same existence guard as the other groups: at most one My Documents entry is
                    // added per true assignment.
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.MyDocuments))
                    {
                        var path = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Personal)}\...\";

                        var include = new IncludeExclude(path, IncludeExtensionsType.MyDocuments, true);
                        // Uses the "*" master entry, the same one
                        // UpdateIncludeExcludeExtensionTypesForGoSyncVersion uses to recognise a
                        // My Documents entry.
                        include.Extensions.Add(_allAvailableFileExtensions.FirstOrDefault(e => e.Id.Equals("*")));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.MyDocuments) == true);
                }

                RaisePropertyChanged(nameof(IsMyDocumentsChecked));
            }
        }

        public bool IsOfficeChecked
        {
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.Office) == true); }
            set
            {
                if (value)
                {
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.Office))
                    {
                        var include = new IncludeExclude(@"*:\...\", IncludeExtensionsType.Office, true);
                        // Takes every master extension tagged "OFFICE" at the moment the box is
                        // checked.
                        include.Extensions.AddRange(_allAvailableFileExtensions.Where(e => e.Type == "OFFICE"));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.Office) == true);
                }

                RaisePropertyChanged(nameof(IsOfficeChecked));
            }
        }

        public bool IsPhotoChecked
        {
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.Photo) == true); }
            set
            {
                if (value)
                {
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.Photo))
                    {
                        var include = new IncludeExclude(@"*:\...\", IncludeExtensionsType.Photo, true);
                        // Takes every master extension tagged "PHOTO" at the moment the box is
                        // checked.
                        include.Extensions.AddRange(_allAvailableFileExtensions.Where(e => e.Type == "PHOTO"));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.Photo) == true);
                }

                RaisePropertyChanged(nameof(IsPhotoChecked));
            }
        }

        public bool IsVideoChecked
        {
            get { return Settings.Included.Any(i => i.ExtensionType?.Equals(IncludeExtensionsType.Video) == true); }
            set
            {
                if (value)
                {
                    if (!Settings.Included.Any(i => i.ExtensionType == IncludeExtensionsType.Video))
                    {
                        var include = new IncludeExclude(@"*:\...\", IncludeExtensionsType.Video, true);
                        // Takes every master extension tagged "VIDEO" at the moment the box is
                        // checked.
                        include.Extensions.AddRange(_allAvailableFileExtensions.Where(e => e.Type == "VIDEO"));
                        Settings.IncludesExcludes.Add(include);
                    }
                }
                else
                {
                    Settings.IncludesExcludes.RemoveAll(i => i.ExtensionType?.Equals(IncludeExtensionsType.Video) == true);
                }

                RaisePropertyChanged(nameof(IsVideoChecked));
            }
        }

        public ObservableCollection<string> ManagmentClasses
        {
            get { return _managmentClasses; }
            set
            {
                _managmentClasses = value;
                RaisePropertyChanged(nameof(ManagmentClasses));
            }
        }

        /// <summary>
        /// Replacing Settings raises only its own change notification. UpdateView also re-announces
        /// the checkbox properties that depend on it.
        /// </summary>
        public Settings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                RaisePropertyChanged(nameof(Settings));
            }
        }

        #endregion Properties

        #region ICommand

        /// <summary>
        /// Executes OnClosePopupClick, guarded by CanClosePopup with the same command parameter.
        /// </summary>
        public ICommand ClosePopupClick { get; set; }
        /// <summary>
        /// The command parameter is the group type key, such as "OFFICE", that selects which
        /// extensions the popup shows.
        /// </summary>
        public ICommand EditApplicationExtensions { get; set; }

        #endregion ICommand
    }
}
