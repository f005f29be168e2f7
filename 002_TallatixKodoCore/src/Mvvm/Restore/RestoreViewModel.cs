/*
 * Drives a restore screen made of a tree of backed-up devices, a file list, paging, a
 * point-in-time selector and a chain of popup dialogs. Changes to the date, hour, page, page size
 * or deleted-file flag show the loading indicator through the UI dispatcher, reset checks and
 * reload the explorer on a background task. Restore collects checked files from search results and
 * from the tree into a dictionary keyed by target path. It then takes that dictionary through
 * blocking dialogs on a worker thread, using AutoResetEvent waits, and restores each file through
 * ApiProxyService with progress callbacks. Static events from DirectoryItemViewModel,
 * TreeViewItemViewModel and CheckingCounter feed the loading state, paging and the any-checked
 * flag.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Enums;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using System.Collections.ObjectModel;
using System.Data;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    /// <summary>
    /// Popups receive this instance in their constructors and call back through delegates such as
    /// OnOk or OnCancel, which Restore assigns just before it opens each one. Restore's worker
    /// blocks on an AutoResetEvent until one of those callbacks calls Set. A dialog that closes
    /// without running a callback that sets the event leaves the worker waiting.
    /// </summary>
    public class RestoreViewModel : ViewModel
    {
        /// <summary>
        /// Backing fields for the bound properties below; each property setter raises
        /// PropertyChanged under its own property name.
        /// </summary>
        private DirectoryContentViewModel _directoryContentViewModel;
        private EncryptionPasswordDialogViewModel<RestoreViewModel> _encryptionPasswordDialogViewModel;
        private FilesExistViewModel<RestoreViewModel> _filesExistPopupViewModel;
        private bool _isAnyChecked = false;
        private bool _isWindowEnabled;
        /// <summary>
        /// Limits for SelectedHour in minutes; OnInitView sets them to -1438 and 0.
        /// </summary>
        private double _maxSelectedHour;
        private double _minSelectedHour;
        private ObservableCollection<string> _pageSizes;
        private string _path;
        private PathToLongPopupViewModel<RestoreViewModel> _pathToLongPopupViewModel;
        private Visibility _loadingIndicatorVisibility = Visibility.Hidden;
        private ChooseRestoreLocationViewModel _restorePopupViewModel;
        private RestoringViewModel<RestoreViewModel> _restoringPopupViewModel;
        private string _searchValue;
        private DateTime? _selectedDate;
        /// <summary>
        /// Offset in minutes that PointInTime adds to the end of the day. OnInitView writes this
        /// field directly, so that write does not run ChangePointInTime.
        /// </summary>
        private double _selectedHour;
        private int _selectedPageSizeIndex;
        private SelectedPathToLongPopupViewModel<RestoreViewModel> _selectedPathToLongPopupViewModel;
        private bool _showDeleted;
        private SingleFileExistsViewModel<RestoreViewModel> _singleFileExistsPopupViewModel;
        private TsmExplorerViewModel _tsmExplorerViewModel;
        /// <summary>
        /// Replaced at the start of each Restore. CancelRestoring cancels whichever source is
        /// current, and the per-file loop checks it after every file.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// GUIDs of tree items whose children are loading. The loading indicator stays visible
        /// while this list has entries, and OnInitView replaces it with an empty list.
        /// </summary>
        private List<string> _loadingItemList;

        /// <summary>
        /// Paging button states, set by OnNextPage, OnPreviousPage and OnInitView. OnInitView
        /// starts with Previous off and Next on.
        /// </summary>
        private bool _isPreviousPageEnabled;
        private bool _isNextPageEnabled;

        /// <summary>
        /// The path argument is not stored: _path starts empty and is set only through SetPath.
        /// Popup view models are created here and again in OnInitView. The handlers below attach to
        /// static events on DirectoryItemViewModel, TreeViewItemViewModel and CheckingCounter.
        /// </summary>
        public RestoreViewModel(string path, bool useKodoAPI)
        {
            try
            {
                UseKodoAPI = useKodoAPI;
                _path = "";
                _isAnyChecked = false;

                // RestoreClick runs OnRestore, which only opens the location chooser; the paging
                // commands move one page at a time.
                RestoreClick = new RelayCommand(OnRestore);
                PreviousPageCommand = new RelayCommand(OnPreviousPage);
                NextPageCommand = new RelayCommand(OnNextPage);

                RestorePopupViewModel = new ChooseRestoreLocationViewModel(this);
                SingleFileExistsPopupViewModel = new SingleFileExistsViewModel<RestoreViewModel>(this);
                FilesExistPopupViewModel = new FilesExistViewModel<RestoreViewModel>(this);
                RestoringPopupViewModel = new RestoringViewModel<RestoreViewModel>(this, Resources.Restoring);
                EncryptionPasswordDialogViewModel = new EncryptionPasswordDialogViewModel<RestoreViewModel>(this);
                // Starts with an empty list of too-long entries. Restore replaces it with a new
                // instance that holds the entries it actually found.
                PathToLongPopupViewModel = new PathToLongPopupViewModel<RestoreViewModel>(this, new List<KeyValuePair<string, RestoreFileViewModel>>());
                SelectedPathToLongPopupViewModel = new SelectedPathToLongPopupViewModel<RestoreViewModel>(this);

                _loadingItemList = new List<string>();
                // Each item that starts loading its children adds its GUID, and each item that
                // finishes removes it. The indicator is hidden only when every started load has
                // reported back.
                DirectoryItemViewModel.ChildsLoading += (string s) => OnChildsLoadingStart(s);
                DirectoryItemViewModel.ChildsLoaded += (string s) => OnChildsLoaded(s);

                // Reset before subscribing, so IsAnyChecked starts from a clean count; the handler
                // copies each flag it receives into IsAnyChecked.
                CheckingCounter.Reset();
                CheckingCounter.CheckedChange += (bool c) =>
                {
                    IsAnyChecked = c;
                };

                // The restoring popup's cancel action reaches CancelRestoring, which cancels the
                // local token and also calls CancelRestoring on the API proxy.
                RestoringPopupViewModel.OnCanceling += CancelRestoring;
                // A source exists before the first Restore, so CancelRestoring has something to
                // cancel even when no restore has run yet.
                _cancellationTokenSource = new CancellationTokenSource();
                RestoreInProgress = false;

                // Page size entries are display strings; ChangePageSize parses the number back out
                // of the selected entry.
                PageSizes = GetPageSizes();
                // Each change in the total page count reloads the current page through
                // ChangePageNumber.
                TreeViewItemViewModel.TotalPagesChanged += () => OnTotalPagesChange();

            }
            catch (CommunicationObjectFaultedException)
            {
                // A faulted communication channel is reported in a Windows Forms message box and
                // swallowed. The constructor lines after the failing call are skipped, and the
                // instance is still returned. Any other exception is logged and rethrown.
                System.Windows.Forms.MessageBox.Show(Resources.ServerIsNotAvailable, "Error", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1, (System.Windows.Forms.MessageBoxOptions)0x40000);
            }

            catch (Exception e)
            {
                Log.Error(e, "Error on Restore Startup");
                throw;
            }
        }

        /// <summary>
        /// Moves one page forward. Example: with TotalPages 3 and PageNumber 2, the page becomes 3
        /// and is reloaded, Next is disabled and Previous enabled. When there is no known total or
        /// only a single page, nothing changes, including the button states.
        /// </summary>
        private void OnNextPage()
        {
            if (TreeViewItemViewModel.TotalPages == null || TreeViewItemViewModel.TotalPages == 1)
                return;
            if (TreeViewItemViewModel.PageNumber < TreeViewItemViewModel.TotalPages)
            {
                TreeViewItemViewModel.PageNumber = TreeViewItemViewModel.PageNumber + 1;
                ChangePageNumber();
            }
                
            // Checked after the increment, so reaching the last page disables Next within the same
            // click.
            if (TreeViewItemViewModel.PageNumber == TreeViewItemViewModel.TotalPages)
                IsNextPageEnabled = false;
            IsPreviousPageEnabled = true;
        }

        /// <summary>
        /// Mirror of OnNextPage. Example: with TotalPages 3 and PageNumber 2, the page becomes 1
        /// and is reloaded, Previous is disabled and Next enabled.
        /// </summary>
        private void OnPreviousPage()
        {
            if (TreeViewItemViewModel.TotalPages == null || TreeViewItemViewModel.TotalPages == 1)
                return;
            if (TreeViewItemViewModel.PageNumber > 1)
            {
                TreeViewItemViewModel.PageNumber = TreeViewItemViewModel.PageNumber - 1;
                ChangePageNumber();
            }
            if (TreeViewItemViewModel.PageNumber == 1)
                IsPreviousPageEnabled = false;
            IsNextPageEnabled = true;
        }

        /// <summary>
        /// Shows the indicator synchronously on the UI dispatcher. On a worker it then resets
        /// checks and the file list, sets the static PageSize and asks the explorer to reload. The
        /// continuation hides the indicator whether the work succeeded or faulted.
        /// </summary>
        private void ChangePageSize()
        {
            Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Visible);
            Task.Factory.StartNew(() =>
            {
                CheckingCounter.Reset();
                DirectoryContentViewModel?.Reset();
                // Turns the entry text into a number: "Page size:  25" loses its prefix to become
                // "  25", trims to "25" and parses to 25. Text that does not parse leaves PageSize
                // unchanged, but the explorer is still asked to reload.
                if (int.TryParse(PageSizes[SelectedPageSizeIndex].Replace("Page size:", string.Empty).Trim(), out int result))
                {
                    TreeViewItemViewModel.PageSize = result;
                }
                TsmExplorerViewModel?.PageSizeHasChanged();
            }).ContinueWith(t => Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Hidden));
        }
        /// <summary>
        /// Same pattern as ChangePageSize. The caller has already set the page number, so only the
        /// reset and the explorer reload run on the worker.
        /// </summary>
        private void ChangePageNumber()
        {
            Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Visible);
            Task.Factory.StartNew(() =>
            {
                CheckingCounter.Reset();
                DirectoryContentViewModel?.Reset();
                TsmExplorerViewModel?.PageNumberHasChanged();
            }).ContinueWith(t => Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Hidden));
        }


        public ICommand RestoreClick { get; set; }
        public ICommand PreviousPageCommand { get; set; }
        public ICommand NextPageCommand { get; set; }
        /// <summary>
        /// Popup view models raise PropertyChanged when replaced. This matters because OnInitView
        /// and Restore assign new instances while the view may still be bound to the old ones.
        /// </summary>
        public EncryptionPasswordDialogViewModel<RestoreViewModel> EncryptionPasswordDialogViewModel
        {
            get
            {
                return _encryptionPasswordDialogViewModel;
            }
            set
            {
                _encryptionPasswordDialogViewModel = value;
                RaisePropertyChanged("EncryptionPasswordDialogViewModel");
            }
        }

        public FilesExistViewModel<RestoreViewModel> FilesExistPopupViewModel
        {
            get
            {
                return _filesExistPopupViewModel;
            }
            set
            {
                _filesExistPopupViewModel = value;
                RaisePropertyChanged("FilesExistPopupViewModel");
            }
        }

        public bool IsWindowEnabled
        {
            get { return _isWindowEnabled; }
            set
            {
                _isWindowEnabled = value;
                RaisePropertyChanged("IsWindowEnabled");
            }
        }
        /// <summary>
        /// Evaluated on every read, so this upper bound follows the clock rather than the moment
        /// the view opened.
        /// </summary>
        public DateTime MaxDate => DateTime.Now;

        /// <summary>
        /// Bounds for SelectedHour, in minutes relative to the end of the day. With OnInitView's
        /// -1438 and 0, PointInTime spans 00:01 to 23:59.
        /// </summary>
        public double MaxSelectedHour
        {
            get
            {
                return _maxSelectedHour;
            }
            set
            {
                _maxSelectedHour = value;
                RaisePropertyChanged("MaxSelectedHour");
            }
        }

        public double MinSelectedHour
        {
            get
            {
                return _minSelectedHour;
            }
            set
            {
                _minSelectedHour = value;
                RaisePropertyChanged("MinSelectedHour");
            }
        }

        public PathToLongPopupViewModel<RestoreViewModel> PathToLongPopupViewModel
        {
            get
            {
                return _pathToLongPopupViewModel;
            }
            set
            {
                _pathToLongPopupViewModel = value;
                RaisePropertyChanged("PathToLongPopupViewModel");
            }
        }
        /// <summary>
        /// Combines the date of SelectedDate with a time of day derived from SelectedHour. The end
        /// of today (23:59:59.9999999) is shifted by SelectedHour minutes, and only its hour and
        /// minute are kept, with seconds set to zero. Example: -60 gives 22:59, 0 gives 23:59 and
        /// -1438 gives 00:01. SelectedDate.Value is safe to read because the SelectedDate getter
        /// fills in today when the field is empty.
        /// </summary>
        public DateTime PointInTime
        {
            get
            {
                DateTime baseDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(1).AddTicks(-1);
                var pointInTime = baseDate.AddMinutes(SelectedHour);
                TimeSpan timeSpan = new TimeSpan(pointInTime.Hour, pointInTime.Minute, pointInTime.Second);
                return new DateTime(SelectedDate.Value.Year, SelectedDate.Value.Month, SelectedDate.Value.Day, timeSpan.Hours, timeSpan.Minutes, 0);
            }
        }

        public ChooseRestoreLocationViewModel RestorePopupViewModel

        {
            get
            {
                return _restorePopupViewModel;
            }
            set
            {
                _restorePopupViewModel = value;
                RaisePropertyChanged("RestorePopupViewModel");
            }
        }

        public RestoringViewModel<RestoreViewModel> RestoringPopupViewModel
        {
            get
            {
                return _restoringPopupViewModel;
            }
            set
            {
                _restoringPopupViewModel = value;
                RaisePropertyChanged("RestoringPopupViewModel");
            }
        }

        /// <summary>
        /// A non-empty value runs ShowFiles, which searches every device in the explorer. An empty
        /// value asks the file list to show the current directory's content again. There is no
        /// equality check, so assigning the same text searches again. The field is stored only
        /// after that call.
        /// </summary>
        public string SearchValue
        {
            get { return _searchValue; }
            set
            {
                if (value.Length > 0)
                {
                    //This way we can get here asynchronously from the user input.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        ShowFiles(value);
                    });
                }
                else
                {
                    DirectoryContentViewModel.DirectoryContentChanged(CurrentSelectedTsmDirectoryItemViewModel);
                }
                _searchValue = value;
                RaisePropertyChanged("SearchValue");
            }
        }

        /// <summary>
        /// The getter fills in today's date on the first read, and again after null has been
        /// assigned, so the value it returns always has a date.
        /// </summary>
        public DateTime? SelectedDate
        {
            get
            {
                if (!_selectedDate.HasValue)
                    _selectedDate = DateTime.Now.Date;

                return _selectedDate;
            }
            set
            {
                // Only a real change raises PropertyChanged and reloads the tree at the new point
                // in time; assigning the date already held does nothing.
                if (_selectedDate != value)
                {
                    _selectedDate = value;
                    RaisePropertyChanged("SelectedDate");
                    //This way we can get here asynchronously from the user input.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        ChangePointInTime();
                    });
                }
            }
        }


        /// <summary>
        /// Each change reloads the explorer through ChangePointInTime before PropertyChanged is
        /// raised; assigning the same value does nothing.
        /// </summary>
        public double SelectedHour
        {
            get
            {
                return _selectedHour;
            }
            set
            {
                if (_selectedHour != value)
                {
                    _selectedHour = value;
                    //This way we can get here asynchronously from the user input.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        ChangePointInTime();
                    });
                    RaisePropertyChanged("SelectedHour");
                }
            }
        }

        public SingleFileExistsViewModel<RestoreViewModel> SingleFileExistsPopupViewModel
        {
            get
            {
                return _singleFileExistsPopupViewModel;
            }
            set
            {
                _singleFileExistsPopupViewModel = value;
                RaisePropertyChanged("SingleFileExistsPopupViewModel");
            }
        }

        public static string ImageUrl => "/Assets/Images/backup@32.png";

        public DirectoryContentViewModel DirectoryContentViewModel
        {
            get
            {
                return _directoryContentViewModel;
            }
            set
            {
                _directoryContentViewModel = value;
                RaisePropertyChanged("DirectoryContentViewModel");
            }
        }

        public bool IsPreviousPageEnabled
        {
            get
            {
                return _isPreviousPageEnabled;
            }
            set
            {
                _isPreviousPageEnabled = value;
                RaisePropertyChanged("IsPreviousPageEnabled");
            }
        }

        public bool IsNextPageEnabled
        {
            get
            {
                return _isNextPageEnabled;
            }
            set
            {
                _isNextPageEnabled = value;
                RaisePropertyChanged("IsNextPageEnabled");
            }
        }

        /// <summary>
        /// Holds the flag passed by CheckingCounter.CheckedChange; the constructor and OnInitView
        /// both subscribe to that event to update it.
        /// </summary>
        public bool IsAnyChecked
        {
            get
            {
                return _isAnyChecked;
            }
            set
            {
                _isAnyChecked = value;
                RaisePropertyChanged("IsAnyChecked");
            }
        }

        /// <summary>
        /// Starts Hidden. Page, point-in-time, deleted-file and search reloads show and hide it,
        /// and so do child loading events; most of those writers go through
        /// Application.Current.Dispatcher.Invoke.
        /// </summary>
        public Visibility LoadingIndicatorVisibility
        {
            get
            {
                return _loadingIndicatorVisibility;
            }
            set
            {
                _loadingIndicatorVisibility = value;
                RaisePropertyChanged("LoadingIndicatorVisibility");
            }
        }
        public ObservableCollection<string> PageSizes
        {
            get
            {
                return _pageSizes;
            }
            set
            {
                _pageSizes = value;
                RaisePropertyChanged("PageSizes");
            }
        }

        /// <summary>
        /// Every assignment, including one that repeats the current index, runs ChangePageSize
        /// before PropertyChanged is raised. The index must be valid for PageSizes, or the lookup
        /// on the worker throws and the indicator is simply hidden again.
        /// </summary>
        public int SelectedPageSizeIndex
        {
            get
            {
                return _selectedPageSizeIndex;
            }
            set
            {
                _selectedPageSizeIndex = value;
                ChangePageSize();
                RaisePropertyChanged("SelectedPageSizeIndex");
            }
        }

        public SelectedPathToLongPopupViewModel<RestoreViewModel> SelectedPathToLongPopupViewModel

        {
            get
            {
                return _selectedPathToLongPopupViewModel;
            }
            set
            {
                _selectedPathToLongPopupViewModel = value;
                RaisePropertyChanged("SelectedPathToLongPopupViewModel");
            }
        }
        /// <summary>
        /// Every assignment reloads the explorer with the new flag through ChangeShowDeletedFiles,
        /// even when the value is unchanged.
        /// </summary>
        public bool ShowDeleted
        {
            get
            {
                return _showDeleted;
            }
            set
            {
                _showDeleted = value;

                //This way we can get here asynchronously from the user input.
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    ChangeShowDeletedFiles();
                });
                RaisePropertyChanged("ShowDeleted");
            }
        }
        /// <summary>
        /// OnInitView replaces it with a new explorer built from the current path, point in time
        /// and deleted-file flag; the private setter means only this class swaps it.
        /// </summary>
        public TsmExplorerViewModel TsmExplorerViewModel

        {
            get
            {
                return _tsmExplorerViewModel;
            }
            private set
            {
                _tsmExplorerViewModel = value;
                RaisePropertyChanged("TsmExplorerViewModel");
            }
        }
        /// <summary>
        /// True from the start of the Restore worker until its finally block runs; it is internal
        /// so other classes in the assembly can read it.
        /// </summary>
        internal bool RestoreInProgress { get; private set; }
        protected TsmDirectoryItemViewModel CurrentSelectedTsmDirectoryItemViewModel { get; private set; }
        /// <summary>
        /// Chooses between the paths used with the Kodo API flag set and the workstation paths, in
        /// GetCheckedFileFromDevice, GetMobileTargetDiskPath and the search.
        /// </summary>
        protected bool UseKodoAPI { get; set; }

        /// <summary>
        /// Cancels the current token source, which the Restore loop checks after each file. It then
        /// opens a separate proxy connection and calls CancelRestoring on it. The file in progress
        /// receives no token, so the token itself does not interrupt that file.
        /// </summary>
        public void CancelRestoring()
        {
            _cancellationTokenSource.Cancel();
            using (var tsmProxy = new ApiProxyService())
            {
                tsmProxy.Connect();
                tsmProxy.CancelRestoring();
            }
        }

        /// <summary>
        /// Builds a map from full target path to the file to restore, for one device. When
        /// UseKodoAPI is off, a device with a workstation is read drive by drive: checked files are
        /// grouped by FullName, and a group with several backup versions gets one key per version.
        /// Every other device is read folder by folder from its mobile directories, and only the
        /// first file for each target path is kept, comparing paths without regard to case.
        /// </summary>
        public IDictionary<string, RestoreFileViewModel> GetCheckedFileFromDevice(DeviceItemViewModel device, RestoreLocationType restoreLocation)
        {
            var checkedFiles = new Dictionary<string, RestoreFileViewModel>();
            if (device.Workstation != null && !UseKodoAPI)
            {
                var drives = device.Children.OfType<DriveItemViewModel>().ToList();
                foreach (var drive in drives)
                {
                    var files = new List<RestoreFileViewModel>();
                    // Checked files and checked top-level directories are read per drive.
                    // GetTSMTargetDiskPath uses the directories to decide which part of each path
                    // to recreate under a new location.
                    files.AddRange(drive.GetCheckedFiles());

                    List<DirectoryItemViewModel> baseDirs;
                    baseDirs = drive.GetCheckedTopDirectories();

                    foreach (var group in files.GroupBy(d => d.FullName))
                    {
                        // All versions of one name share a target folder, so the folder is
                        // computed once from the first member of the group.
                        RestoreFileViewModel singleFile = group.First();

                        var restoreLocationInfo = GetTSMTargetDiskPath(singleFile, restoreLocation, drive, baseDirs);

                        // When there are several versions, each name is prefixed with its backup
                        // date and time, formatted as yyyy-MM-dd_HH-mm-ss, so the keys differ. Two
                        // versions that format the same would make Add throw.
                        if (group.Count() > 1)
                        {

                            // Example: for folder D:\Out\ and name a.txt, each key is D:\Out\
                            // followed by the formatted backup time and then a.txt, with nothing
                            // between the time and the name.
                            foreach (RestoreFileViewModel f in group)
                                checkedFiles.Add(restoreLocationInfo.directoryPath + $"{f.BackupDate:yyyy-MM-dd_HH-mm-ss}" + f.Name, f);
                        }
                        else checkedFiles.Add(restoreLocationInfo.directoryPath + singleFile.Name, singleFile);

                    }
                }
                // The workstation branch returns here; the final return at the end serves only the
                // mobile branch.
                return checkedFiles;
            }
            else
            {
                var mobileDirs = device.Children.OfType<MobileDirectoryViewModel>().ToList();
                foreach (var mobileDir in mobileDirs)
                {
                    var files = new List<RestoreFileViewModel>();
                    files.AddRange(mobileDir.GetCheckedFiles());
                    var additionaldirs = mobileDir.GetCheckedTopDirectories();

                    foreach (var f in files)
                    {
                        var restoreLocationInfo = GetMobileTargetDiskPath(f, restoreLocation, additionaldirs);
                        // The case-insensitive Any check runs before Add, so Add cannot throw on a
                        // duplicate here. A later file that maps to the same target is dropped
                        // without notice.
                        if (!checkedFiles.Any(c => c.Key.Equals(restoreLocationInfo.directoryPath + f.Name, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            checkedFiles.Add(restoreLocationInfo.directoryPath + f.Name, f);
                        }

                    }
                }
            }
            return checkedFiles;
        }

        /// <summary>
        /// Runs the whole restore on a worker task so it can block on dialogs. It collects checked
        /// files, sizes the progress popup, handles too-long paths and existing files, then
        /// restores file by file. The waiter event is shared by the password, files-exist and
        /// per-file dialogs; they open one at a time, so each Set releases the pending WaitOne. The
        /// continuation unchecks items and refreshes the views whatever the outcome.
        /// </summary>
        public void Restore(RestoreLocationType restoreLocation)
        {
            RestoringPopupViewModel.ResetRestoringView();
            // All means restore every entry without asking; the dialogs below may change it to
            // Cancel, Overwrite, Skip or DecidePerFile. The popup lambdas capture this local, and
            // the worker reads their writes after its wait returns.
            RestoreType restoreType = RestoreType.All;

            var waiter = new AutoResetEvent(false);
            var waiterSelectedPathToLong = new AutoResetEvent(false);
            var waiterToLongPath = new AutoResetEvent(false);
            // Keys are full target paths and values are the files. The continuation captures this
            // dictionary and unchecks whatever it holds at the end.
            IDictionary<string, RestoreFileViewModel> filesToRestore = new Dictionary<string, RestoreFileViewModel>();

            // A fresh source for each run, so an earlier cancellation does not stop this one. Its
            // token is passed to StartNew, so a cancel that lands before the task starts skips the
            // body, and the continuation still runs.
            _cancellationTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    RestoreInProgress = true;
                    int restoredFileCounter = 0;
                    // One proxy connection serves the whole run and is disposed when the worker
                    // leaves the using block, including on each early return.
                    using (var tsmProxy = new ApiProxyService())
                    {
                        tsmProxy.Connect();
                        int existingFilesCount = 0;

                        // Files ticked in search results are added first. When a tree file later
                        // maps to the same target path, the search entry is the one kept.
                        if (DirectoryContentViewModel.CurrentFileSource == FileSource.Search)
                        {
                            var listOfCheckedFilesFromViewModel = DirectoryContentViewModel.GetCheckedFile();
                            if (listOfCheckedFilesFromViewModel != null && listOfCheckedFilesFromViewModel.Count > 0)
                            {
                                foreach (var selectedFile in listOfCheckedFilesFromViewModel)
                                {
                                    string directoryPath = string.Empty;
                                    // An encrypted device without a stored password prompts the
                                    // user here. The answer is saved on the device object, so
                                    // later files from the same device skip the dialog. An empty
                                    // or cancelled answer drops only this file, and the next file
                                    // from that device asks again.
                                    if (selectedFile.DeviceItemViewModel != null && selectedFile.DeviceItemViewModel.IsEncrypted && string.IsNullOrEmpty(selectedFile.DeviceItemViewModel.Password))
                                    {
                                        ShowGetPasswordDialog(selectedFile.DeviceItemViewModel, waiter);
                                        if (string.IsNullOrEmpty(selectedFile.DeviceItemViewModel.Password))
                                            continue;
                                    }
                                    // Target folder for the chosen location. The original location
                                    // uses the object's FileSpace as the drive letter, falling
                                    // back to the system drive when FileSpace is empty or a lone
                                    // separator. Example: FileSpace D and Hl \Data give D:\Data\.
                                    if (restoreLocation == RestoreLocationType.OriginalLocation)
                                    {
                                        if (string.IsNullOrEmpty(selectedFile.RestorObject.FileSpace) || selectedFile.RestorObject.FileSpace == "\\")
                                        {
                                            // For a system directory on C, GetPathRoot gives C:\,
                                            // and removing ":\" leaves just the letter C, so the
                                            // format below can add the colon back.
                                            var drive = Path.GetPathRoot(Environment.SystemDirectory).Replace(":\\", "");
                                            directoryPath = $"{drive}:{selectedFile.RestorObject.Hl}\\";
                                        }
                                        else
                                        {
                                            directoryPath = $"{selectedFile.RestorObject.FileSpace}:{selectedFile.RestorObject.Hl}\\";
                                        }
                                    }
                                    else if (restoreLocation == RestoreLocationType.Desktop)
                                    {
                                        // Desktop and a different folder place search results
                                        // directly in the target folder. Tree files, by contrast,
                                        // keep part of their original path through the target-path
                                        // helpers.
                                        directoryPath = $"{Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}\\";
                                    }
                                    else if (restoreLocation == RestoreLocationType.DifferentLocation)
                                    {
                                        directoryPath = $"{RestorePopupViewModel.SelectedPath}\\";
                                    }
                                    // The key is the folder followed by Ll. A key already present
                                    // under any casing is not added again.
                                    if (!filesToRestore.Any(c => c.Key.Equals(directoryPath + selectedFile.RestorObject.Ll, StringComparison.CurrentCultureIgnoreCase)))
                                    {
                                        filesToRestore.Add(directoryPath + selectedFile.RestorObject.Ll, selectedFile);
                                    }
                                }
                            }
                        }
                        // Every root in the explorer is visited, but only DeviceItemViewModel
                        // roots supply files. Other roots leave deviceFiles empty, so they also
                        // never reach the password prompt below.
                        foreach (var device in TsmExplorerViewModel.Children.OfType<RootItemViewModel>())
                        {
                            IDictionary<string, RestoreFileViewModel> deviceFiles = new Dictionary<string, RestoreFileViewModel>();
                            if (device is DeviceItemViewModel)
                            {
                                deviceFiles = GetCheckedFileFromDevice(device as DeviceItemViewModel, restoreLocation);
                            }

                            foreach (var f in deviceFiles)
                            {
                                // Entries are merged one by one, so an existing key, compared
                                // without regard to case, keeps its earlier file instead of Add
                                // throwing.
                                if (!filesToRestore.Any(c => c.Key.Equals(f.Key, StringComparison.CurrentCultureIgnoreCase)))
                                {
                                    filesToRestore.Add(f);
                                }
                            }

                            // The prompt appears only when the device contributed files; the
                            // password entered is stored on the device for the encrypted restore
                            // calls below.
                            if (device.IsEncrypted && deviceFiles.Count > 0 && string.IsNullOrEmpty(device.Password))
                            {
                                if (device is DeviceItemViewModel)
                                {
                                    ShowGetPasswordDialog(device as DeviceItemViewModel, waiter);
                                    if (string.IsNullOrEmpty(device.Password))
                                        continue;
                                }
                            }
                        }
                        // The totals are taken before any file is skipped, and every SkipFiles
                        // call below counts against them.
                        RestoringPopupViewModel.RestoreDataViewModel = new RestoreDataViewModel(filesToRestore.Count,
                            filesToRestore.Sum(f => f.Value.Size));

                        RestoringPopupViewModel.ErrorCount = 0;
                        // The progress popup opens here, before any of the dialogs below are
                        // shown, with its error count reset to zero.
                        RestoringPopupViewModel.IsOpened = true;

                        // restorePath serves only the length checks and the too-long dialog. For
                        // the original location it is empty, so the check compares DisplayName
                        // alone.
                        string restorePath = "";
                        switch (restoreLocation)
                        {
                            case RestoreLocationType.Desktop:
                                restorePath = $"{Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}\\";
                                break;

                            case RestoreLocationType.DifferentLocation:
                                restorePath = $"{RestorePopupViewModel.SelectedPath}\\";
                                break;

                            case RestoreLocationType.OriginalLocation:
                                restorePath = "";
                                break;

                            default:
                                break;
                        }

                        // If the chosen folder plus any file's DisplayName is longer than 259
                        // characters, the whole run is abandoned. The dialog is shown, every file
                        // is counted as skipped, and the worker waits for OK. Example: a
                        // 200-character folder and a 60-character DisplayName give 260, which
                        // triggers it.
                        if (filesToRestore.Any(f => f.Value.DisplayName.Length + restorePath.Length > 259))
                        {
                            SelectedPathToLongPopupViewModel.OnOk = () =>
                            {
                                waiterSelectedPathToLong.Set();
                                SelectedPathToLongPopupViewModel.IsOpened = false;
                            };
                            SelectedPathToLongPopupViewModel.IsOpened = true;
                            restoreType = RestoreType.Cancel;

                            //Every skipped file will add its size to skipped bytes progress bar, 
                            //so skipped bytes progress will be the same as skipped files progress 
                            //also how much bytes are skipped in case of restore cancel. 
                            foreach (KeyValuePair<string, RestoreFileViewModel> file in filesToRestore)
                                RestoringPopupViewModel.RestoreDataViewModel.SkipFiles(1, file.Value.Size);

                            // Blocks until the dialog's OK runs OnOk, which releases the wait and
                            // also closes the dialog.
                            waiterSelectedPathToLong.WaitOne();
                        }

                        //Files with too long path stay in dictionary, so restorePath.Length+DisplayName.Lenght stay the same. 
                        //Changing path in SetShorter method isn't preferred for files with too long path, because it is 
                        //already too long.  
                        if (restoreType != RestoreType.Cancel)
                        {
                            // Entries go to the too-long dialog when the key is 260 characters or
                            // longer, or when its folder part is longer than 247. Example: a key
                            // whose folder part is 250 characters is listed even if the whole key
                            // is under 260.
                            var withToLongPath =
                                filesToRestore.Where(f => f.Key.Length > 259 ||
                                        Path.GetDirectoryName(f.Key).Length > 247)
                                .ToList();

                            if (withToLongPath.Count > 0)
                            {
                                try
                                {
                                    // A new popup is built for each run around the entries found.
                                    // It also receives the location, the folder, a tooltip and the
                                    // full dictionary through FileToRestore.
                                    PathToLongPopupViewModel = new PathToLongPopupViewModel<RestoreViewModel>(this, withToLongPath);
                                    PathToLongPopupViewModel.RestoreLocationType = restoreLocation;
                                    PathToLongPopupViewModel.SelectedPath = restorePath;
                                    PathToLongPopupViewModel.ShorterPathTooltip = string.Format(Resources.RestoreAllFilesIn, restorePath);
                                    PathToLongPopupViewModel.FileToRestore = filesToRestore;
                                    PathToLongPopupViewModel.IsOpened = true;

                                    // These callbacks decide the outcome. Closing resumes with the
                                    // dictionary as it stands, cancel sets Cancel, and skip-all
                                    // removes every listed entry and counts it as skipped.
                                    // Skipping one file does not release the worker, so several
                                    // files can be skipped before the window closes.
                                    PathToLongPopupViewModel.OnCloseWindow = () =>
                                    {
                                        waiterToLongPath.Set();
                                    };

                                    PathToLongPopupViewModel.OnCancel = () =>
                                    {
                                        restoreType = RestoreType.Cancel;
                                        waiterToLongPath.Set();
                                    };

                                    PathToLongPopupViewModel.OnSkipAllFiles = () =>
                                    {
                                        foreach (KeyValuePair<string, RestoreFileViewModel> tooLongFile in withToLongPath)
                                        {
                                            filesToRestore.Remove(tooLongFile.Key);
                                            RestoringPopupViewModel.RestoreDataViewModel.SkipFiles(1, tooLongFile.Value.Size);
                                        }
                                        waiterToLongPath.Set();
                                    };

                                    PathToLongPopupViewModel.OnSkipSelectedFile = (selectedFile) =>
                                    {
                                        filesToRestore.Remove(selectedFile.Key);
                                        RestoringPopupViewModel.RestoreDataViewModel.SkipFiles(1, selectedFile.Value.Size);
                                    };

                                    // Each too-long file is moved to a shorter key under the
                                    // chosen folder. The new key is computed before the old one is
                                    // removed, so the uniqueness check in SetShorterRestorePath
                                    // still sees the old entry.
                                    PathToLongPopupViewModel.OnChangePath = () =>
                                    {
                                        foreach (var tooLongFile in withToLongPath)
                                        {
                                            // Example for the original location: the key
                                            // D:\a\b\r.txt gives D:\a\b\r(1).txt, because the old
                                            // key still holds the plain name during the check.
                                            var newPath = SetShorterRestorePath(tooLongFile, filesToRestore, restorePath,
                                                restoreLocation);
                                            filesToRestore.Remove(tooLongFile.Key);
                                            filesToRestore[newPath] = tooLongFile.Value;
                                        }
                                        waiterToLongPath.Set();
                                    };
                                }
                                catch (Exception ex)
                                {
                                    // If building the dialog throws, the event is set first, so
                                    // the WaitOne below returns at once and the run continues with
                                    // the dictionary unchanged.
                                    Log.Error(ex, "ToLong Path dialog error: ");
                                    waiterToLongPath.Set();
                                    PathToLongPopupViewModel.IsOpened = false;
                                }

                                waiterToLongPath.WaitOne();
                                PathToLongPopupViewModel.IsOpened = false;
                            }
                        }

                        // Counted after the too-long step, so renamed keys are checked at their
                        // new paths. File.Exists queries the live file system here, again in
                        // OnSkip, and again in the loop, so files that appear in between change
                        // those numbers.
                        existingFilesCount = filesToRestore.Count(f => File.Exists(f.Key));
                        // When the run is already cancelled this dialog is not shown, though the
                        // line after the block still sets it closed.
                        if (existingFilesCount > 0 && restoreType != RestoreType.Cancel)
                        {
                            FilesExistPopupViewModel.NumberOfExistingFiles = existingFilesCount;
                            FilesExistPopupViewModel.IsOpened = true;
                            // Overwrite and DecidePerFile only set the mode. Skip also counts
                            // every existing file as skipped at once, and the loop later passes
                            // over those files without counting them again.
                            FilesExistPopupViewModel.OnOverwrite = () =>
                            {
                                restoreType = RestoreType.Overwrite;
                                waiter.Set();
                            };

                            FilesExistPopupViewModel.OnSkip = () =>
                            {
                                restoreType = RestoreType.Skip;
                                //Skipping all existing files:
                                //Every skipped file will add its size to skipped bytes progress bar, 
                                //so skipped bytes progress will be the same as skipped files progress 
                                //also how much bytes are skipped in case of restore cancel. 
                                RestoringPopupViewModel.RestoreDataViewModel.SkipFiles(filesToRestore.Count(f => File.Exists(f.Key)),
                                                filesToRestore.Where(f => File.Exists(f.Key)).Sum(f => f.Value.Size));
                                waiter.Set();
                            };

                            FilesExistPopupViewModel.OnDecidePerFile = () =>
                            {
                                restoreType = RestoreType.DecidePerFile;
                                waiter.Set();
                            };

                            FilesExistPopupViewModel.OnCancel = () =>
                            {
                                restoreType = RestoreType.Cancel;
                                waiter.Set();
                            };

                            waiter.WaitOne();
                        }
                        FilesExistPopupViewModel.IsOpened = false;

                        // A Cancel from any dialog returns straight away, leaving the popup's
                        // finishing steps and the unchecking to the continuation.
                        if (restoreType != RestoreType.Cancel)
                        {
                            long restoredBytes = 0;
                            int errorFileCounter = 0;
                            // restoredBytes accumulates the values reported by the progress
                            // callbacks of every file, so the bar shows the running total for the
                            // whole run.
                            RestoringPopupViewModel.ResetProgressBar();

                            foreach (var fileToRestore in filesToRestore)
                            {
                                try
                                {
                                    bool restore = true;
                                    // Per-file decision: All and Overwrite restore every entry,
                                    // DecidePerFile asks only about files that exist, and Skip
                                    // restores only files that do not exist yet.
                                    if (restoreType == RestoreType.All || restoreType == RestoreType.Overwrite)
                                    {
                                        restore = true;
                                    }
                                    else if (File.Exists(fileToRestore.Key) && restoreType == RestoreType.DecidePerFile)
                                    {
                                        // The per-file dialog reuses the shared waiter. Its
                                        // callbacks are replaced for each file, and the captured
                                        // restore flag is read after WaitOne returns.
                                        SingleFileExistsPopupViewModel.IsOpened = true;
                                        SingleFileExistsPopupViewModel.FilePath = fileToRestore.Key;

                                        SingleFileExistsPopupViewModel.OnOverwrite = () =>
                                        {
                                            restore = true;
                                            waiter.Set();
                                        };
                                        SingleFileExistsPopupViewModel.OnSkip = () =>
                                        {
                                            restore = false;
                                            waiter.Set();
                                        };

                                        waiter.WaitOne();
                                        SingleFileExistsPopupViewModel.IsOpened = false;
                                    }
                                    else if (File.Exists(fileToRestore.Key) && restoreType == RestoreType.Skip)
                                    {
                                        restore = false;
                                    }

                                    if (restore)
                                    {

                                        try
                                        {
                                            // Missing folders are created one level at a time,
                                            // starting from the root given by GetPathRoot. The
                                            // first split segment, the drive, is skipped, and each
                                            // level is checked before it is created.
                                            string directory = Path.GetDirectoryName(fileToRestore.Key);

                                            if (!Directory.Exists(directory))
                                            {
                                                var workingPath = Path.GetPathRoot(directory);
                                                var pathParts = directory.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Skip(1);
                                                foreach (var path in pathParts)
                                                {
                                                    workingPath = $"{workingPath}\\{path}";
                                                    if (!Directory.Exists(workingPath))
                                                    {
                                                        Directory.CreateDirectory(workingPath);
                                                    }
                                                }
                                            }


                                            // The source type picks the proxy call. Each call
                                            // receives a callback whose value is added to
                                            // restoredBytes and pushed to the progress bar.
                                            var restoreResult = 0L;
                                            if (fileToRestore.Value.RestorObject.RestoreSourceType == RestoreSourceType.TSM)//Standard TSM restore.
                                            {
                                                // Objects of source type TSM go through
                                                // RestoreObject when the device has no workstation
                                                // or an empty workstation GUID, and otherwise
                                                // through RestoreObjectFromWorkstation with that
                                                // workstation.
                                                if (fileToRestore.Value.DeviceItemViewModel.Workstation == null ||
                                                    string.IsNullOrEmpty(
                                                        fileToRestore.Value.DeviceItemViewModel.Workstation.WorkstationGuid))
                                                {
                                                    restoreResult = tsmProxy.RestoreObject(fileToRestore.Value.RestorObject.ToTsmObjectDto(),
                                                        fileToRestore.Value.TSMBackupDate, fileToRestore.Key,
                                                        (i) =>
                                                        {
                                                            restoredBytes += i;
                                                            RestoringPopupViewModel.UpdateProgessBar(restoredBytes);
                                                        });
                                                }
                                                else
                                                {
                                                    restoreResult = tsmProxy.RestoreObjectFromWorkstation(fileToRestore.Value.DeviceItemViewModel.Workstation,
                                                        fileToRestore.Value.RestorObject.ToTsmObjectDto(),
                                                        fileToRestore.Value.TSMBackupDate, fileToRestore.Key,
                                                        (i) =>
                                                        {
                                                            restoredBytes += i;
                                                            RestoringPopupViewModel.UpdateProgessBar(restoredBytes);
                                                        });
                                                }
                                            }

                                            else if (fileToRestore.Value.RestorObject.RestoreSourceType == RestoreSourceType.TSMEncrypted)
                                            {
                                                // The device password, entered earlier through
                                                // ShowGetPasswordDialog or already stored, is copied
                                                // onto the restore object before the call.
                                                if (fileToRestore.Value.DeviceItemViewModel.IsEncrypted)
                                                {
                                                    fileToRestore.Value.RestorObject.IsEncrypted = true;
                                                    fileToRestore.Value.RestorObject.EncryptionPasword = fileToRestore.Value.DeviceItemViewModel.Password;
                                                    restoreResult = tsmProxy.RestorEncryptedObject(fileToRestore.Value.DeviceItemViewModel.Workstation, fileToRestore.Value.RestorObject,
                                                        fileToRestore.Value.TSMBackupDate, fileToRestore.Key, (i) =>
                                                        {
                                                            restoredBytes += i;
                                                            RestoringPopupViewModel.UpdateProgessBar(restoredBytes);
                                                        });

                                                }
                                            }
                                            else if (fileToRestore.Value.RestorObject.RestoreSourceType == RestoreSourceType.MobileDevice)
                                            {
                                                restoreResult = tsmProxy.DownloadMobileFile(fileToRestore.Value.RestorObject, fileToRestore.Key,
                                                     (i) =>
                                                     {
                                                         restoredBytes += i;
                                                         RestoringPopupViewModel.UpdateProgessBar(restoredBytes);
                                                     });
                                            }

                                            else if (fileToRestore.Value.RestorObject.RestoreSourceType == RestoreSourceType.MobileDeviceEncrypted)
                                            {
                                                // Encryption is set on the object and the device
                                                // password copied in. This branch does not check the
                                                // device's IsEncrypted flag, as the TSMEncrypted
                                                // branch does.
                                                fileToRestore.Value.RestorObject.IsEncrypted = true;
                                                fileToRestore.Value.RestorObject.EncryptionPasword = fileToRestore.Value.DeviceItemViewModel.Password;
                                                restoreResult = tsmProxy.DownloadMobileEncryptedFile(fileToRestore.Value.RestorObject, fileToRestore.Key,
                                                     (i) =>
                                                     {
                                                         restoredBytes += i;
                                                         RestoringPopupViewModel.UpdateProgessBar(restoredBytes);
                                                     });
                                            }

                                            // A negative result counts as an error; zero or more
                                            // counts as a restored file.
                                            if (restoreResult < 0)
                                            {
                                                errorFileCounter++;
                                            }
                                            else
                                                restoredFileCounter++;
                                        }
                                        catch (UnauthorizedAccessException)
                                        {
                                            // Access denial while creating folders or writing the
                                            // file counts as an error, and the loop moves on. The
                                            // outer handler treats other exceptions the same way
                                            // but also logs the exception object.
                                            Log.Error("UnauthorizedAccess Exception while restoring: {path}", fileToRestore.Value.FullName);
                                            errorFileCounter++;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    errorFileCounter++;
                                    Log.Error(e,
                                        "Restore Files error: {path}", fileToRestore.Value.FullName);
                                }
                                // Counters are pushed to the popup after every entry, skipped ones
                                // included. Cancellation is checked only here, between files, so
                                // the rest of the list is abandoned once it is requested.
                                RestoringPopupViewModel.UpdateFilesRestored(restoredFileCounter);
                                RestoringPopupViewModel.UpdateErrorCount(errorFileCounter);
                                if (_cancellationTokenSource.IsCancellationRequested) return;
                            }
                            return;
                        }
                        return;
                    }

                }

                finally
                {
                    // Runs on every exit from the worker, whether by return or by exception,
                    // before the continuation starts.
                    RestoreInProgress = false;
                }

            }, _cancellationTokenSource.Token).ContinueWith((t) =>
            {
                // IsCompleted is true for completed, faulted and cancelled tasks alike, so this
                // cleanup runs after every restore and resets all checkboxes and counters. A fault
                // outside the per-file catch is logged and shown as an error.
                if (t.IsCompleted)
                {
                    // t.Exception is the AggregateException from the worker. Math.Max keeps any
                    // larger per-file error count and turns a count of zero into 1.
                    if (t.IsFaulted)
                    {
                        Log.Error(t.Exception, "Restore error:");
                        if (!RestoringPopupViewModel.IsOpened)
                            RestoringPopupViewModel.IsOpened = true;
                        RestoringPopupViewModel.ErrorCount = Math.Max(RestoringPopupViewModel.ErrorCount, 1);
                        RestoringPopupViewModel.RestoreErrorText = Resources.UnexpectedErrorHasOccurred;
                    }
                    // The popup switches to its finished state: Done shown, Cancel hidden.
                    RestoringPopupViewModel.SetEndOfWork();
                    RestoringPopupViewModel.IsDoneVisible = true;
                    RestoringPopupViewModel.IsCancelVisible = false;
                    // Unchecks the files still in the dictionary. Entries that skip choices
                    // removed earlier are not in it at this point.
                    foreach (var keyValue in filesToRestore)
                    {
                        keyValue.Value.IsChecked = false;
                    }

                    // Only the direct DirectoryItemViewModel children of each root are unchecked,
                    // iterating a copy made with ToList.
                    foreach (var item in TsmExplorerViewModel.Children.OfType<RootItemViewModel>())
                    {
                        foreach (var dir in item.Children.OfType<DirectoryItemViewModel>().ToList())
                        {
                            dir.IsChecked = false;
                        }
                    }
                    // The check-all box is cleared and both views are refreshed before the counter
                    // is reset as the last step.
                    DirectoryContentViewModel.IsCheckedCheckAll = false;
                    DirectoryContentViewModel.RefreshView();
                    TsmExplorerViewModel.RefreshView();
                    CheckingCounter.Reset();

                }
            });
        }
        /// <summary>
        /// Stores the path passed to TsmExplorerViewModel the next time OnInitView builds the
        /// explorer.
        /// </summary>
        public void SetPath(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Computes the target folder and its drive root for a mobile file. The original location
        /// puts the file under the system drive at its Hl value. For other locations, the file's
        /// path below the checked top folder that contains it is recreated under the desktop or the
        /// chosen folder; with no matching folder, nothing is inserted between the target and the
        /// name.
        /// </summary>
        protected RestoreLocationInfo GetMobileTargetDiskPath(RestoreFileViewModel file, RestoreLocationType restoreLocation, List<DirectoryItemViewModel> baseDirs)
        {
            // Cast throws if any checked top folder is not a MobileDirectoryViewModel;
            // GetCheckedFileFromDevice passes the result of a mobile folder's
            // GetCheckedTopDirectories.
            var mobileBaseDirs = baseDirs.Cast<MobileDirectoryViewModel>().ToList();
            RestoreLocationInfo restoreLocationInfo = new RestoreLocationInfo();
            restoreLocationInfo.directoryPath = string.Empty;
            restoreLocationInfo.directoryRoot = string.Empty;

            if (restoreLocation == RestoreLocationType.OriginalLocation)
            {
                var drive = Path.GetPathRoot(Environment.SystemDirectory).Replace(":\\", "");
                var directories = file.Hl;

                if (directories.EndsWith("\\"))
                    directories = directories.Remove(directories.Length - 1);

                // Example: system drive C and Hl \Photos give C:\Photos\ with root C:\.
                restoreLocationInfo.directoryPath = $"{drive}:{file.Hl}\\";
                restoreLocationInfo.directoryRoot = $"{drive}:\\";
            }
            else
            {
                string basePath = string.Empty;

                MobileDirectoryViewModel mobileBaseDir = null;
                // With UseKodoAPI set and a workstation present, the base folder is matched on the
                // file's FullName against WindowsFullName; otherwise Hl is matched against
                // FullDiskName. The first match in list order wins.
                if (file.DeviceItemViewModel != null && file.DeviceItemViewModel.Workstation != null && UseKodoAPI)
                {
                    mobileBaseDir = mobileBaseDirs.FirstOrDefault(t => file.FullName.StartsWith(t.WindowsFullName));
                }
                else mobileBaseDir = mobileBaseDirs.FirstOrDefault(t => file.Hl.StartsWith(t.FullDiskName));

                if (mobileBaseDir != null)
                {
                    // basePath keeps the base folder's last segment and everything after it in Hl.
                    // Example: FullDiskName \Media\Camera and Hl \Media\Camera\Trip give the
                    // segment Camera and basePath Camera\Trip, so a desktop restore lands in the
                    // desktop's Camera\Trip folder.
                    var splited = mobileBaseDir.FullDiskName.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    if (splited.Length > 0)
                    {
                        var last = splited.Last();
                        int index = file.Hl.IndexOf(last);
                        basePath = file.Hl.Substring(index);
                    }

                    else
                    {
                        //Fetch drive name from system variables
                        basePath = Path.GetPathRoot(Environment.SystemDirectory);
                    }
                }

                // A trailing separator is dropped, so the format below places exactly one
                // separator after basePath.
                if (basePath.EndsWith("\\"))
                    basePath = basePath.Remove(basePath.Length - 1);

                if (restoreLocation == RestoreLocationType.Desktop)
                {
                    restoreLocationInfo.directoryPath = $"{Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}\\{basePath}\\";
                }
                else if (restoreLocation == RestoreLocationType.DifferentLocation)
                {
                    restoreLocationInfo.directoryPath = $"{RestorePopupViewModel.SelectedPath}\\{basePath}\\";
                }
                // The root is the first character of the folder followed by :\. It therefore
                // expects a drive-letter path: a desktop folder on C gives C:\.
                restoreLocationInfo.directoryRoot = $"{restoreLocationInfo.directoryPath[0]}:\\";
            }

            return restoreLocationInfo;
        }

        /// <summary>
        /// Does the same job as GetMobileTargetDiskPath for workstation backups, with two
        /// differences. The original location uses the file's Filespace as the drive when it is set
        /// and not a lone separator. For other locations, a drive whose children were never loaded
        /// keeps the whole Hl as the relative path.
        /// </summary>
        protected RestoreLocationInfo GetTSMTargetDiskPath(RestoreFileViewModel file, RestoreLocationType restoreLocation, DriveItemViewModel driveItem, List<DirectoryItemViewModel> baseDirs)
        {
            var tsmBaseDirs = baseDirs.Cast<TsmDirectoryItemViewModel>().ToList();
            RestoreLocationInfo restoreLocationInfo = new RestoreLocationInfo();
            restoreLocationInfo.directoryPath = string.Empty;
            restoreLocationInfo.directoryRoot = string.Empty;

            if (restoreLocation == RestoreLocationType.OriginalLocation)
            {
                if (string.IsNullOrEmpty(file.Filespace) || file.Filespace == "\\")
                {
                    var drive = Path.GetPathRoot(Environment.SystemDirectory).Replace(":\\", "");
                    restoreLocationInfo.directoryPath = $"{drive}:{file.Hl}\\";
                    restoreLocationInfo.directoryRoot = $"{drive}:\\";
                }
                else
                {
                    // Example: Filespace D and Hl \Data\Reports give D:\Data\Reports\ and root
                    // D:\.
                    restoreLocationInfo.directoryPath = $"{file.Filespace}:{file.Hl}\\";
                    restoreLocationInfo.directoryRoot = $"{file.Filespace}:\\";
                }
            }
            else
            {
                string basePath = string.Empty;
                // For an unloaded drive, the full Hl becomes the relative path, so the whole
                // original folder chain is recreated under the target.
                if (!driveItem.IsLoaded)
                {
                    basePath = file.Hl;
                }

                else
                {
                    // For a loaded drive, the first checked top folder whose FullName starts Hl is
                    // the base, and its last segment plus the rest of Hl form the relative path. A
                    // base whose FullName has no segments falls back to its FileSpace. No match
                    // leaves basePath empty.
                    var tsmBaseDir = tsmBaseDirs.FirstOrDefault(t => file.Hl.StartsWith(t.FullName));
                    if (tsmBaseDir != null)
                    {
                        var splited = tsmBaseDir.FullName.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                        if (splited.Length > 0)
                        {
                            var last = splited.Last();
                            int index = file.Hl.IndexOf(last);
                            basePath = file.Hl.Substring(index);
                        }

                        else
                        {
                            basePath = tsmBaseDir.FileSpace;
                        }
                    }
                }

                if (basePath.EndsWith("\\"))
                    basePath = basePath.Remove(basePath.Length - 1);

                if (restoreLocation == RestoreLocationType.Desktop)
                {
                    restoreLocationInfo.directoryPath = $"{Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}\\{basePath}\\";
                }
                else if (restoreLocation == RestoreLocationType.DifferentLocation)
                {
                    restoreLocationInfo.directoryPath = $"{RestorePopupViewModel.SelectedPath}\\{basePath}\\";
                }
                restoreLocationInfo.directoryRoot = $"{restoreLocationInfo.directoryPath[0]}:\\";
            }

            return restoreLocationInfo;
        }

        /// <summary>
        /// The original location is offered only when the current directory's OriginalDevice equals
        /// this machine's name and no root with something checked has IsOriginalLocationEnable off.
        /// Example: a checked file on a root that disallows it turns the option off, even when the
        /// directory came from this machine.
        /// </summary>
        protected bool IsOriginalLocationEnable()
        {
            if (DirectoryContentViewModel.DirectoryItemViewModel.OriginalDevice != Environment.MachineName)
                return false;

            foreach (RootItemViewModel root in TsmExplorerViewModel.Children.OfType<RootItemViewModel>())
            {
                if (!root.IsOriginalLocationEnable && root.IsAnythingChecked())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds nothing beyond the base class cleanup.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();
        }

        /// <summary>
        /// Resets the screen for a fresh visit. It sets the slider limits, the loading state, and a
        /// point in time just past now; it also builds a new file list, a new explorer and new
        /// popups, and resets the paging buttons. The explorer's InitView is waited on
        /// synchronously, so this method blocks until the first tree load has finished.
        /// </summary>
        protected override void OnInitView()
        {
            // A range of -1438 to 0 minutes, which PointInTime maps to 00:01 through 23:59.
            MinSelectedHour = -(60 * 24 - 2);
            MaxSelectedHour = 0;
            IsWindowEnabled = true;

            if (TsmExplorerViewModel != null)
                TsmExplorerViewModel.ClearAll();

            _loadingItemList = new List<string>();
            LoadingIndicatorVisibility = Visibility.Hidden;
            DirectoryItemViewModel.ResetEvent();
            DirectoryItemViewModel.ResetEvent();

            // Worked example at 14:30: -1440 + (14*60 + 30 + 2) = -568, and 23:59:59.9999999 minus
            // 568 minutes is 14:31:59, so PointInTime reads 14:31. The field is set directly, so
            // no reload runs before the explorer exists.
            _selectedHour = -60 * 24 + ((DateTime.Now.Hour) * 60 + DateTime.Now.Minute + 2);
            RaisePropertyChanged("SelectedHour");

            DirectoryContentViewModel = new DirectoryContentViewModel();

            // Reading PointInTime here also fills in SelectedDate with today if it was empty. A
            // date left over from an earlier visit is used for this first load.
            TsmExplorerViewModel = new TsmExplorerViewModel(_path, PointInTime, ShowDeleted,
                     UseKodoAPI, ViewType.RestoreViewType);
            // Wait blocks the calling thread until the explorer's initial load completes; a fault
            // surfaces here wrapped in an AggregateException.
            TsmExplorerViewModel.InitView(false).Wait();

            // If SelectedDate already holds today, the setter does nothing. If an earlier date
            // survived, this assignment runs ChangePointInTime, which loads the tree again for
            // today.
            SelectedDate = DateTime.Now.Date;

            RestorePopupViewModel = new ChooseRestoreLocationViewModel(this);
            EncryptionPasswordDialogViewModel = new EncryptionPasswordDialogViewModel<RestoreViewModel>(this);
            PathToLongPopupViewModel = new PathToLongPopupViewModel<RestoreViewModel>(this, new List<KeyValuePair<string, RestoreFileViewModel>>());
            SelectedPathToLongPopupViewModel = new SelectedPathToLongPopupViewModel<RestoreViewModel>(this);

            CheckingCounter.Reset();
            CheckingCounter.CheckedChange += (bool c) =>
            {
                IsAnyChecked = c;
            };
            IsPreviousPageEnabled = false;
            IsNextPageEnabled = true;
        }

        /// <summary>
        /// Reloads the current page whenever TreeViewItemViewModel reports a new total, leaving the
        /// paging button states as they are.
        /// </summary>
        private void OnTotalPagesChange()
        {
            ChangePageNumber();
        }

        /// <summary>
        /// Refreshes the file list through the calling thread's dispatcher; when called on that
        /// dispatcher's own thread, Invoke runs the delegate at once.
        /// </summary>
        protected void RefreshViews()
        {
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                DirectoryContentViewModel.RefreshView();
            });
        }

        /// <summary>
        /// Searches every device in the explorer for searchValue on a worker and hands the combined
        /// results to the file list's search view. Encrypted workstation devices use
        /// SearchKodoFile, other workstation devices are searched per file space at PointInTime,
        /// and devices without a workstation use SearchKodoFile and become mobile entries. The try
        /// covers only the scheduling: an exception on the worker skips SetSearchResult, but the
        /// continuation still runs.
        /// </summary>
        protected void ShowFiles(string searchValue)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicatorVisibility = Visibility.Visible;
                });
                Task.Factory.StartNew(() =>
                {
                    var resultList = new ObservableCollection<RestoreFileViewModel>();
                    var devices = TsmExplorerViewModel.Children.OfType<DeviceItemViewModel>();

                    //Check for workstation and encryption flag
                    using (var tsmProxy = new ApiProxyService())
                    {
                        foreach (var device in devices)
                        {
                            // Connect runs once per device on the same proxy instance, inside the
                            // loop.
                            tsmProxy.Connect();
                            if (device.Workstation != null)
                            {
                                if (device.IsEncrypted)
                                {
                                    // Encrypted workstation results are tagged TSMEncrypted, with
                                    // the file space taken from each result; that tag routes them
                                    // to RestorEncryptedObject during Restore.
                                    var res = tsmProxy.SearchKodoFile(searchValue, device.DeviceGuid, false);
                                    if (res != null)
                                    {
                                        foreach (var f in res)
                                        {
                                            resultList.Add(new RestoreFileViewModel(device, false, true, f, f.GetFilespace(),
                                                RestoreSourceType.TSMEncrypted));
                                        }
                                    }

                                }
                                else
                                {
                                    var workstationDrives = tsmProxy.GetFileSpacesForWorkstation(device.Workstation);
                                    foreach (string drive in workstationDrives)
                                    {
                                        // The term is sent wrapped in asterisks (report becomes
                                        // *report*), once per file space of the workstation. Only
                                        // this branch passes PointInTime to the search.
                                        tsmProxy.SearchFileFromWorkstation(drive, "*" + searchValue + "*",
                                            PointInTime, device.Workstation).ForEach(d => resultList.Add(new RestoreFileViewModel(device, false, true, d)));
                                    }
                                }

                            }
                            else
                            {
                                var res = tsmProxy.SearchKodoFile(searchValue, device.DeviceGuid, false);
                                if (res != null)
                                {
                                    foreach (var f in res)
                                    {
                                        RestoreSourceType restoreSourceType;
                                        // The mobile source type follows device.Device.Encrypted,
                                        // and a null Device counts as unencrypted; Restore uses
                                        // the type to choose between DownloadMobileFile and
                                        // DownloadMobileEncryptedFile.
                                        if (device.Device != null && device.Device.Encrypted)
                                        {
                                            restoreSourceType = RestoreSourceType.MobileDeviceEncrypted;
                                        }
                                        else
                                            restoreSourceType = RestoreSourceType.MobileDevice;

                                        resultList.Add(new RestoreFileViewModel(device, false, true, f, "", restoreSourceType));
                                    }
                                }
                            }
                        }
                    }

                    //Place it only in Search tree
                    DirectoryContentViewModel.SetSearchResult(resultList);

                }).ContinueWith((t) =>
                {
                    //Placed just in Search tree
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Runs on the UI dispatcher once the worker ends, whether it succeeded or
                        // faulted.
                        LoadingIndicatorVisibility = Visibility.Hidden;

                        //Clear checkboxes for all devices and all upcoming "files" in WPF view
                        foreach (DeviceItemViewModel device in TsmExplorerViewModel.Children.OfType<DeviceItemViewModel>())
                        {
                            // Drive checkboxes in the tree are cleared once results arrive; each
                            // device's children are copied with ToList before the loop.
                            foreach (DriveItemViewModel drive in device.Children.OfType<DriveItemViewModel>().ToList())
                            {
                                drive.IsChecked = false;
                            }
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowFiles error:");
            }
        }

        /// <summary>
        /// Same indicator, worker and continuation pattern as ChangePageNumber. PointInTime is
        /// evaluated on the worker, so it reflects SelectedDate and SelectedHour at that moment.
        /// </summary>
        private void ChangePointInTime()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadingIndicatorVisibility = Visibility.Visible;
            });
            Task.Factory.StartNew(() =>
            {
                CheckingCounter.Reset();
                DirectoryContentViewModel.Reset();
                TsmExplorerViewModel.PointInTimeHasChanged(PointInTime);
            }).ContinueWith((t) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicatorVisibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// Same pattern, passing the current ShowDeleted flag to the explorer; a view model that is
        /// null is skipped by the null-conditional calls.
        /// </summary>
        private void ChangeShowDeletedFiles()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadingIndicatorVisibility = Visibility.Visible;
            });
            Task.Factory.StartNew(() =>
            {
                CheckingCounter.Reset();
                DirectoryContentViewModel?.Reset();
                TsmExplorerViewModel?.ShowDeletedChanged(ShowDeleted);
            }).ContinueWith((t) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicatorVisibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// The numbers must follow the exact prefix "Page size:" because ChangePageSize strips that
        /// text and parses the rest. Extra spaces are harmless because it trims. Index 0 gives 25.
        /// </summary>
        private ObservableCollection<string> GetPageSizes()
        {
            var sizes = new ObservableCollection<string>();
            sizes.Add("Page size:  25");
            sizes.Add("Page size:  50");
            sizes.Add("Page size: 100");
            return sizes;
        }

        /// <summary>
        /// Picks a new key for a too-long file: the chosen folder for Desktop and
        /// DifferentLocation, or the file's own folder for OriginalLocation, followed by the file
        /// name. If that key is taken, (1), (2) and so on are tried before the extension until one
        /// is free. A null dictionary, a null value or any exception returns the original key.
        /// </summary>
        private string SetShorterRestorePath(KeyValuePair<string, RestoreFileViewModel> selectedFile, IDictionary<string, RestoreFileViewModel> filesToRestore,
            string selectedPath, RestoreLocationType restoreLocationType)
        {
            try
            {
                if (filesToRestore != null)
                {
                    var restorePath = selectedFile.Key;
                    if (selectedFile.Value != null)
                    {
                        var root = Path.GetPathRoot(restorePath);
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(restorePath);
                        var fileExtension = Path.GetExtension(restorePath);
                        var restoreDirectory = Path.GetDirectoryName(restorePath);
                        StringBuilder groupKeyBuilder = new StringBuilder();
                        string groupKey = "";

                        // Desktop and a different location both use selectedPath, which for a
                        // desktop restore is the desktop path with a trailing separator.
                        switch (restoreLocationType)
                        {
                            case RestoreLocationType.Desktop:
                                groupKeyBuilder.Append(selectedPath);
                                groupKeyBuilder.Append(Path.DirectorySeparatorChar);
                                break;

                            case RestoreLocationType.DifferentLocation:
                                groupKeyBuilder.Append(selectedPath);
                                groupKeyBuilder.Append(Path.DirectorySeparatorChar);
                                break;

                            case RestoreLocationType.OriginalLocation:
                                groupKeyBuilder.Append(restoreDirectory);
                                groupKeyBuilder.Append(Path.DirectorySeparatorChar);
                                break;

                            default:
                                break;
                        }
                        groupKey = groupKeyBuilder.ToString();

                        // Example for the original location: key D:\a\b\r.txt gives the folder
                        // D:\a\b\ and the name r.txt. The key itself is still in the dictionary,
                        // so r(1).txt is tried next, and if that is free the result is
                        // D:\a\b\r(1).txt.
                        int autonumber = 1;
                        var directoryNameAndFileName = fileNameWithoutExtension + fileExtension;
                        // ContainsKey uses the dictionary's own comparer; for the dictionary
                        // Restore builds, that is the default case-sensitive one, unlike the
                        // case-insensitive Any checks in Restore.
                        while (filesToRestore.ContainsKey(groupKey + directoryNameAndFileName))
                        {
                            StringBuilder newGroupKeyBuilder = new StringBuilder();
                            newGroupKeyBuilder.Append(fileNameWithoutExtension).Append("(").Append(autonumber.ToString()).Append(")").Append(fileExtension);
                            directoryNameAndFileName = newGroupKeyBuilder.ToString();
                            autonumber++;
                        }
                        return groupKey + directoryNameAndFileName;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "ChangeRestoredPathToShorter error:");
            }
            return selectedFile.Key;
        }

        /// <summary>
        /// Opens the password dialog for one device and blocks the calling thread on waiter until
        /// OK or Cancel fires; Restore calls it from its worker. OK closes the dialog and stores
        /// the entered text on the device. Cancel only releases the wait, so the device password
        /// stays as it was, and callers test it for empty afterwards.
        /// </summary>
        private void ShowGetPasswordDialog(DeviceItemViewModel deviceItemViewModel, AutoResetEvent waiter)
        {
            // Cleared before the dialog opens, so the box starts empty for each device.
            EncryptionPasswordDialogViewModel.Password = string.Empty;
            EncryptionPasswordDialogViewModel.DeviceName = deviceItemViewModel.Name;
            EncryptionPasswordDialogViewModel.IsOpened = true;
            EncryptionPasswordDialogViewModel.OnCancelClick = () =>
            {
                waiter.Set();
            };
            EncryptionPasswordDialogViewModel.OnOk = () =>
            {
                EncryptionPasswordDialogViewModel.IsOpened = false;
                deviceItemViewModel.Password = EncryptionPasswordDialogViewModel.Password;
                waiter.Set();
            };
            waiter.WaitOne();
        }

        /// <summary>
        /// Decides whether the original-location option is allowed, then opens the location
        /// chooser. Any exception is logged and does not propagate out of the command.
        /// </summary>
        protected void OnRestore()
        {
            try
            {
                RestorePopupViewModel.IsOriginalLocationEnabled = IsOriginalLocationEnable();
                RestorePopupViewModel.IsOpened = true;
            }
            catch (Exception e)
            {
                Log.Error(e, "OnRestore exception:");
            }
        }

        /// <summary>
        /// Removes one occurrence of the GUID and hides the indicator only when the list becomes
        /// empty. Example: loads A and B start, A finishes and leaves one entry so the indicator
        /// stays, then B finishes and it hides. A GUID added twice needs two finish events.
        /// </summary>
        private void OnChildsLoaded(string guid)
        {
            _loadingItemList.Remove(guid);
            if(_loadingItemList.Count == 0)
            {
                Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Hidden);
            }
        }

        /// <summary>
        /// Adds the GUID, even if it is already listed, and shows the indicator through the UI
        /// dispatcher on every start.
        /// </summary>
        private void OnChildsLoadingStart(string guid)
        {
            _loadingItemList.Add(guid);
            Application.Current.Dispatcher.Invoke(() => LoadingIndicatorVisibility = Visibility.Visible);
        }
    }
}
