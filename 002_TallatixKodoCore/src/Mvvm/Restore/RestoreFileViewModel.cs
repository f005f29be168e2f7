/*
 * Wraps one restorable file, or one earlier version of it, for the restore grid. It is built from
 * a TSM object or a listed element and backed by a RestoreObject. Most displayed values read
 * through RestorObject, so its setter raises notifications for all of them. IsChecked updates a
 * shared CheckingCounter on each real change and unchecks the file's versions when the file is
 * unchecked. OnShowVersions loads earlier versions into FileVersions when a row's details open,
 * and GetLastVersion and Refresh work on that list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Mvvm.Enums;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class RestoreFileViewModel : PropertyChangedNotifier
    {
        private string _fileSpace;
        private ObservableCollection<RestoreFileViewModel> _fileVersions;
        private bool _isChecked;
        private bool _isRemoteVersionDeleted;
        /// <summary>
        /// Starts true so the versions command can be used before any load.
        /// </summary>
        private bool _isVersionEnabled = true;
        private bool _isVersionShowed;
        private RestoreObject _restoreObject;
        private bool _showFullName;
        private string _thumbnailUrl;

        public RestoreFileViewModel(DeviceItemViewModel deviceItemViewModel, bool isChecked, bool showFullName,
            TsmObjectDto tsmObjectDto)
        {
            // Starts unchecked so that the IsChecked assignment below updates CheckingCounter only
            // when the file starts out checked.
            _isChecked = false;
            _showFullName = showFullName;
            DeviceItemViewModel = deviceItemViewModel;
            RestorObject = new RestoreObject(tsmObjectDto);
            Filespace = tsmObjectDto.FileSpace;
            IsChecked = isChecked;
            IsRemoteVersionDeleted = tsmObjectDto.IsDeleted;
            ShowVersions = new RelayCommand<DataGridRow>(OnShowVersions);
        }

        /// <summary>
        /// From a listed element of a device, or of no device when deviceItemViewModel is null.
        /// </summary>
        public RestoreFileViewModel(DeviceItemViewModel deviceItemViewModel, bool isSelected, bool showFullName,
            Element element, string filespace, RestoreSourceType restoreSourceType)
        {
            // Same reset as above, so the later IsChecked assignment counts only a real check.
            _isChecked = false;
            _showFullName = showFullName;
            Filespace = filespace;
            DeviceItemViewModel = deviceItemViewModel;
            // A null device passes a null device guid instead of throwing.
            RestorObject = new RestoreObject(element, deviceItemViewModel?.DeviceGuid, filespace,
                restoreSourceType);
            ShowVersions = new RelayCommand<DataGridRow>(OnShowVersions);
            IsRemoteVersionDeleted = element.Deleted;
            ThumbnailUrl = element.Thumbnail;
            IsChecked = isSelected;
        }

        /// <summary>
        /// Builds a file with no device and no file space, so the code paths below that depend on a
        /// device take their no-device branches.
        /// </summary>
        public RestoreFileViewModel(bool isChecked, Element element,
            RestoreSourceType restoreSourceType)
        {
            _showFullName = false;
            RestorObject = new RestoreObject(element,
                restoreSourceType);
            ShowVersions = new RelayCommand<DataGridRow>(OnShowVersions);
            IsRemoteVersionDeleted = element.Deleted;
            ThumbnailUrl = element.Thumbnail;
            IsChecked = isChecked;
        }

        /// <summary>
        /// Disabled while OnShowVersions runs and re-enabled in its finally block.
        /// </summary>
        public bool IsVersionEnabled
        {
            get { return _isVersionEnabled; }
            set
            {
                _isVersionEnabled = value;
                RaisePropertyChanged("IsVersionEnabled");
            }
        }

        public DateTime BackupDate
        {
            get { return RestorObject.BackupDate; }
        }

        /// <summary>
        /// Null for files built without a device; the uses below check for this.
        /// </summary>
        public DeviceItemViewModel DeviceItemViewModel { get; set; }

        public string DisplayName
        {
            get
            {
                if (_showFullName)
                {
                    // With an empty or "\" file space, the plain full name is shown. For an OSX
                    // device, "\Users\a\f.txt" becomes "/Users/a/f.txt".
                    if (string.IsNullOrEmpty(Filespace) || Filespace == "\\")
                    {
                        if (DeviceItemViewModel != null && DeviceItemViewModel.Device != null && DeviceItemViewModel.Device.DeviceOS == DeviceOS.OSX)
                        {
                            return RestorObject.FullName.Replace(@"\", "/");
                        }
                        return RestorObject.FullName;
                    }
                    else
                    {
                        return RestorObject.FullNameWithDrive;
                    }
                }
                // Falls back to Ll when there is no display name.
                return RestorObject.DisplayName ?? RestorObject.Ll;
            }
        }

        public bool FileExists
        {
            get
            {
                // A TSM file on this machine relies on the RestoreObject's own check. On another
                // machine, it exists unless its remote version is deleted.
                if (DeviceItemViewModel != null && Environment.MachineName == DeviceItemViewModel.Name &&
                    RestorObject.RestoreSourceType == RestoreSourceType.TSM)
                {
                    return RestorObject.FileExists;
                }
                if (DeviceItemViewModel != null && Environment.MachineName != DeviceItemViewModel.Name &&
                    RestorObject.RestoreSourceType == RestoreSourceType.TSM)
                {
                    return !IsRemoteVersionDeleted;
                }
                // Other cases, including a row with no device, count as existing unless the source
                // is mobile or encrypted and the version is deleted. For example, a MobileDevice
                // file with IsRemoteVersionDeleted true gives false.
                return !(RestorObject.RestoreSourceType == RestoreSourceType.MobileDevice ||
                         RestorObject.RestoreSourceType == RestoreSourceType.MobileDeviceEncrypted ||
                         RestorObject.RestoreSourceType == RestoreSourceType.TSMEncrypted) || !IsRemoteVersionDeleted;
            } //file exists when is not deleted
        }

        public string Filespace
        {
            get { return _fileSpace; }
            set
            {
                _fileSpace = value;
                RaisePropertyChanged("Filespace");
            }
        }

        public ObservableCollection<RestoreFileViewModel> FileVersions
        {
            get { return _fileVersions; }
            set
            {
                _fileVersions = value;
                RaisePropertyChanged("FileVersions");
            }
        }

        public string FullName
        {
            get
            {
                // OSX devices get forward slashes. FullName also drives the text tooltip flags.
                if (DeviceItemViewModel != null && DeviceItemViewModel.Device != null && DeviceItemViewModel.Device.DeviceOS == DeviceOS.OSX)
                {
                    return RestorObject.FullNameWithDrive.Replace(@"\", "/");
                }
                return RestorObject.FullNameWithDrive;
            }
        }

        public string Hl
        {
            get { return RestorObject.Hl; }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Only a real change reaches CheckingCounter, so assigning the same value twice
                // does not change its count.
                if (value != _isChecked)
                {
                    CheckingCounter.Update(value);
                }
                _isChecked = value;
                // Unchecking a file also unchecks each checked version, and each of those goes
                // through this setter and updates the counter.
                if (!value)
                {
                    if (FileVersions != null)
                    {
                        foreach (RestoreFileViewModel restoreFileViewModel in
                            FileVersions.Where(v => v.IsChecked))
                        {
                            restoreFileViewModel.IsChecked = false;
                        }
                    }
                }
                RaisePropertyChanged("IsChecked");
            }
        }

        public bool IsImageToolTipVisable
        {
            get { return !string.IsNullOrEmpty(ThumbnailUrl); }
        }

        public bool IsRemoteVersionDeleted
        {
            get { return _isRemoteVersionDeleted; }
            set
            {
                _isRemoteVersionDeleted = value;
                RaisePropertyChanged("IsRemoteVersionDeleted");
                // FileExists depends on this flag, so its change is raised too.
                RaisePropertyChanged("FileExists");
            }
        }

        public bool IsTextToolTipVisable
        {
            get { return !string.IsNullOrEmpty(FullName); }
        }

        public bool IsToolTipVisable
        {
            get
            {
                var hasFullName = !string.IsNullOrEmpty(FullName);
                var hasThumbnail = !string.IsNullOrEmpty(ThumbnailUrl);
                return hasFullName || hasThumbnail;
            }
        }

        public bool IsVersionShowed
        {
            get { return _isVersionShowed; }
            set
            {
                _isVersionShowed = value;
                RaisePropertyChanged("IsVersionShowed");
            }
        }

        /// <summary>
        /// Unlike DisplayName, this never switches to the full path.
        /// </summary>
        public string Name
        {
            get { return RestorObject.DisplayName ?? RestorObject.Ll; }
        }

        public RestoreObject RestorObject
        {
            get { return _restoreObject; }
            set
            {
                _restoreObject = value;
                // Raises every property computed from the RestoreObject so that bindings refresh
                // after it is replaced.
                RaisePropertyChanged("RestorObject");
                RaisePropertyChanged("BackupDate");
                RaisePropertyChanged("DisplayName");
                RaisePropertyChanged("FullName");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Size");
                RaisePropertyChanged("Hl");
                RaisePropertyChanged("IsToolTipVisable");
                RaisePropertyChanged("IsTextToolTipVisable");
            }
        }

        public long Size
        {
            get { return RestorObject.Size; }
        }

        public string ThumbnailUrl
        {
            get { return _thumbnailUrl; }
            set
            {
                _thumbnailUrl = value;
                RaisePropertyChanged("ThumbnailUrl");
                // The tooltip flags depend on the thumbnail, so their changes are raised as well.
                RaisePropertyChanged("IsToolTipVisable");
                RaisePropertyChanged("IsImageToolTipVisable");
            }
        }

        public DateTime TSMBackupDate
        {
            get { return RestorObject.TSMBackupDate; }
        }

        public ICommand ShowVersions { get; set; }

        public RestoreFileViewModel GetLastVersion()
        {
            // Sorts versions by ascending BackupDate and returns the first checked one. With
            // checked versions from 10:00 and 12:00, it returns the 10:00 one. It returns null
            // when no version is checked or no list is loaded.
            if (FileVersions != null)
                return
                    FileVersions.OrderBy(v => v.BackupDate)
                        .FirstOrDefault(c => c.IsChecked);
            return null;
        }

        public void Refresh()
        {
            // Re-raises FileExists, then clears the checks on every version and refreshes each
            // version's own list recursively.
            RaisePropertyChanged("FileExists");
            if (FileVersions != null)
            {
                FileVersions.ToList().ForEach(f =>
                {
                    f.IsChecked = false;
                    f.Refresh();
                });
            }
        }

        private void OnShowVersions(DataGridRow row)
        {
            try
            {
                IsVersionEnabled = false;
                // A collapsed row is opened and its versions are reloaded each time. An open row
                // is simply closed.
                if (row.DetailsVisibility == Visibility.Collapsed)
                {
                    {
                        // The list is replaced before loading, so a failed load leaves it empty or
                        // partly filled.
                        FileVersions = new ObservableCollection<RestoreFileViewModel>();
                        using (var apiProxyService = new ApiProxyService())
                        {
                            apiProxyService.Connect();
                            // Workstation devices that do not use the Kodo API read versions from
                            // the workstation. Every other case, including a null device, uses the
                            // mobile listing.
                            if (DeviceItemViewModel != null && DeviceItemViewModel.Workstation != null && !DeviceItemViewModel.UseKodoAPI)
                            {
                                if (DeviceItemViewModel.Device.Encrypted)
                                {
                                    // Lists versions by device guid and the path KodoDirectory +
                                    // "/" + Ll, keeps those written before this file's BackupDate,
                                    // and orders them newest first.
                                    apiProxyService.GetBackupedFileVersions(DeviceItemViewModel.DeviceGuid, RestorObject.KodoDirectory + "/" + RestorObject.Ll)
                                    .Where(t => t.GetLastWriteTime() < RestorObject.BackupDate)
                                    .OrderByDescending(t => t.LastWriteTime)
                                    .ToList()
                                        .ForEach(
                                            ver =>
                                                FileVersions.Add(new RestoreFileViewModel
                                                    (DeviceItemViewModel, false,
                                                        false,
                                                        ver,
                                                        Filespace,
                                                        RestoreSourceType.TSMEncrypted
                                                        )));
                                }
                                else
                                {
                                    // Asks the workstation for versions of this object, passing
                                    // the deleted flag, and keeps those backed up before this
                                    // file's date, newest first. Each version becomes a TSM-based
                                    // row.
                                    apiProxyService.GetAvailableBackupVersionsFromWorkStation(RestorObject.ToTsmObjectDto(),
                                    DeviceItemViewModel.Workstation, IsRemoteVersionDeleted)
                                    .Where(t => t.BackupDate < RestorObject.BackupDate)
                                    .OrderByDescending(t => t.BackupDate)
                                    .ToList()
                                        .ForEach(
                                            ver =>
                                                FileVersions.Add(new RestoreFileViewModel
                                                    (DeviceItemViewModel, false,
                                                        false,
                                                        ver)));
                                }
                            }
                            else
                            {
                                // A row without a device lists its versions with no device guid.
                                var versions =
                                        apiProxyService.ListMobileVersion(DeviceItemViewModel?.DeviceGuid,RestorObject.KodoDirectory + "/" + RestorObject.Ll)
                                            .Where(t => t.GetLastWriteTime() < RestorObject.BackupDate)
                                            .OrderByDescending(t => t.LastWriteTime)
                                            .ToList();
                                RestoreSourceType restoreSourceType;
                                // The source type follows the device's encryption. A missing
                                // device or device record counts as unencrypted.
                                if (DeviceItemViewModel != null && DeviceItemViewModel.Device != null  && DeviceItemViewModel.Device.Encrypted)
                                {
                                    restoreSourceType = RestoreSourceType.MobileDeviceEncrypted;
                                }
                                else
                                {
                                    restoreSourceType = RestoreSourceType.MobileDevice;
                                }
                                // Each version takes its file space from its own element rather
                                // than from this row.
                                versions.ForEach(ver => FileVersions.Add(new RestoreFileViewModel(DeviceItemViewModel, false, false, ver, ver.GetFilespace(), restoreSourceType)));
                            }
                        }
                    }
                    // Details open only when at least one version was found. An empty result keeps
                    // the row closed.
                    if (FileVersions != null && FileVersions.Count > 0)
                    {
                        row.DetailsVisibility = Visibility.Visible;
                        IsVersionShowed = true;
                    }
                    else
                    {
                        row.DetailsVisibility = Visibility.Collapsed;
                        IsVersionShowed = false;
                    }
                }
                else
                {
                    row.DetailsVisibility = Visibility.Collapsed;
                    IsVersionShowed = false;
                }
            }
            catch (Exception ex)
            {
                // Errors, including those from a null row or a failed call, are logged and not
                // rethrown.
                Log.Error(ex, "OnShowVersions exception:");
            }
            finally
            {
                IsVersionEnabled = true;
            }
        }
    }
}
