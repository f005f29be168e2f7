/*
 * Edits the include and exclude entries of a backup Settings object, shows them as two lists, and
 * drives two popups that edit the selected entry: one moves file extensions between an available
 * list and the entry, and one picks a directory in a tree. The show-popup commands first store the
 * chosen entry in SelectedIncludeExlude and its type in IncludeExcludeEntryType; the popup
 * visibility setters then read both to build the extension list or to rebuild and expand the
 * directory tree. Checking tree nodes calls OnDirectoryChecked, which writes the selected entry's
 * Path or adds, updates or removes exclude entries in Settings. Included and Excluded are rebuilt
 * from Settings on every read, so each change is announced by raising their property names.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Mvvm.Configuration.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    /// <summary>
    /// Commands run through RelayCommand, and most handlers catch every exception and only log it
    /// with Serilog, so a failed step leaves the lists as far as it got.
    /// </summary>
    public class BackupPolicyAdvancedViewModel : ViewModel
    {
        /// <summary>
        /// Master extension list; it is the caller's own List held by reference, so the add and
        /// delete commands change the caller's list too.
        /// </summary>
        private List<FileExtension> _allAvailableFileExtensions;
        /// <summary>
        /// Filtered copy shown in the popup: the master list minus the selected entry's extensions,
        /// optionally narrowed by the search text.
        /// </summary>
        private ObservableCollection<FileExtension> _availableExtensions;
        private string _extensionSearchText;
        private bool _isAddExtensionVisible;
        private bool _isDirectoriesPopupVisible;
        private bool _isExtensionsPopupVisible;
        private ObservableCollection<string> _managmentClasses;
        private DirectoryItemViewModel _rootDirectoryItemViewModel;
        /// <summary>
        /// Null until a show-popup command sets it; the property getter substitutes an empty entry
        /// while it is null.
        /// </summary>
        private IncludeExcludeViewModel _selectedIncludeExlude;
        private Settings _settings;

        public BackupPolicyAdvancedViewModel(Settings settings, List<FileExtension> allAvailableFileExtensions, List<string> managmentClasses)
        {
            Settings = settings;
            _allAvailableFileExtensions = allAvailableFileExtensions;
            // The management class names are copied into a new observable collection, so later
            // changes to the passed list are not seen here.
            _managmentClasses = new ObservableCollection<string>(managmentClasses);

            NewIncludeExcludeClick = new RelayCommand<IncludeExcludeEntryType>(OnNewIncludeExcludeClick);
            RemoveIncludeExcludeClick = new RelayCommand<IncludeExcludeViewModel>(OnRemoveIncludeExcludeClick);
            AvailableExtensionsMouseDoubleClick = new RelayCommand<FileExtension>(OnAvailableExtensionsMouseDoubleClick);
            SelectedExtensionsMouseDoubleClick = new RelayCommand<FileExtension>(OnSelectedExtensionsMouseDoubleClick);
            ShowExtensionsPopup = new RelayCommand<IncludeExcludeViewModel>(OnShowExtensionsPopup);
            ShowDirectoriesPopup = new RelayCommand<IncludeExcludeViewModel>(OnShowDirectoriesPopup);
            CloseDirectoriesPopupClick = new RelayCommand(OnCloseDirectoriesPopupClick);
            CloseExtensionsPopupClick = new RelayCommand(OnCloseExtensionsPopupClick);
            // AddExtensionClick is enabled only when IsValid accepts the command parameter cast to
            // DependencyObject; the cast gives null for any other parameter type.
            AddExtensionClick = new RelayCommand<object>(OnAddExtensionClick, CanAddExtension);
            DeleteExtensionClick = new RelayCommand<FileExtension>(OnDeleteExtensionClick);
        }

        public bool CanAddExtension(object sender) => IsValid(sender as DependencyObject);

        /// <summary>
        /// Swaps in new settings and re-announces the four list properties, because they are
        /// computed from Settings on each read and would otherwise keep showing the old data.
        /// </summary>
        public void UpdateView(Settings settings)
        {
            Settings = settings;

            RaisePropertyChanged("Included");
            RaisePropertyChanged("IsIncludeEmptyTextVisible");
            RaisePropertyChanged("Excluded");
            RaisePropertyChanged("IsExcludeEmptyTextVisible");
        }

        public ObservableCollection<FileExtension> AvailableExtensions
        {
            get { return _availableExtensions; }
            set
            {
                _availableExtensions = value;
                RaisePropertyChanged("AvailableExtensions");
            }
        }

        /// <summary>
        /// Each read wraps every excluded entry in a new IncludeExcludeViewModel, so two reads
        /// never share wrapper objects; the result is read-only, so entries are added or removed
        /// through Settings.IncludesExcludes.
        /// </summary>
        public IEnumerable<IncludeExcludeViewModel> Excluded
        {
            get
            {
                return new ReadOnlyCollection<IncludeExcludeViewModel>
                        (Settings.Excluded.Select(i => new IncludeExcludeViewModel(i)).ToList());
            }
        }

        /// <summary>
        /// Accepts one to six ASCII letters or digits, so "jpeg" passes while ".jpg" or an empty
        /// string after typing fails; the check runs through Validate at the end of the setter.
        /// </summary>
        [RegularExpression("^[a-zA-Z0-9]{1,6}$", ErrorMessage = "Extension is in wrong format")]
        public string ExtensionSearchText
        {
            get { return _extensionSearchText; }
            set
            {
                _extensionSearchText = value;
                RaisePropertyChanged("ExtensionSearchText");
                // An empty search shows every extension that the selected entry does not already
                // have and hides the add button.
                if (string.IsNullOrEmpty(value))
                {
                    AvailableExtensions =
                        new ObservableCollection<FileExtension>(
                            _allAvailableFileExtensions.Except(SelectedIncludeExlude.Extensions));

                    IsAddExtensionVisible = false;
                }
                else
                {
                    // Otherwise the list is narrowed to extensions whose Extension text contains
                    // the search text, compared in lower case, so typing "PD" keeps an entry whose
                    // Extension holds "pdf".
                    AvailableExtensions = new ObservableCollection<FileExtension>(
                            _allAvailableFileExtensions.Except(SelectedIncludeExlude.Extensions)
                                .Where(e => e.Extension.ToLower().Contains(value.ToLower())));

                    // The add button is shown only when no listed extension has an Id equal to the
                    // typed text ignoring case; the match is on Id while the filter above is on
                    // Extension.
                    IsAddExtensionVisible = !AvailableExtensions.Any(e => e.Id.ToLower().Equals(value.ToLower()));
                }

                // Validation runs after the list update, so the list follows the text even when
                // the text is in the wrong format.
                Validate("ExtensionSearchText");
            }
        }

        public IEnumerable<IncludeExcludeViewModel> Included
        {
            get
            {
                return new ReadOnlyCollection<IncludeExcludeViewModel>
                        (Settings.Included.Select(i => new IncludeExcludeViewModel(i)).ToList());
            }
        }

        public bool IsAddExtensionVisible
        {
            get { return _isAddExtensionVisible; }
            set
            {
                _isAddExtensionVisible = value;
                RaisePropertyChanged("IsAddExtensionVisible");
            }
        }

        /// <summary>
        /// Only a change made while the popup is closed takes effect: it stores the value,
        /// notifies, and rebuilds the tree expanded to the selected entry's path. While open,
        /// assignments are ignored, and closing goes through OnCloseDirectoriesPopupClick, which
        /// writes the field directly.
        /// </summary>
        public bool IsDirectoriesPopupVisible
        {
            get { return _isDirectoriesPopupVisible; }
            set
            {
                if (!_isDirectoriesPopupVisible)
                {
                    _isDirectoriesPopupVisible = value;
                    RaisePropertyChanged("IsDirectoriesPopupVisible");
                    ExpandDirectoryTreeToDirectory(SelectedIncludeExlude);
                }
            }
        }

        public bool IsExcludeEmptyTextVisible => Settings.Excluded.Count() == 0;

        /// <summary>
        /// Like the directories flag, this only acts while closed; it rebuilds AvailableExtensions
        /// from the selected entry before raising the change, so the popup opens with the current
        /// list.
        /// </summary>
        public bool IsExtensionsPopupVisible
        {
            get { return _isExtensionsPopupVisible; }
            set
            {
                if (!_isExtensionsPopupVisible)
                {
                    AvailableExtensions =
                        new ObservableCollection<FileExtension>(
                            _allAvailableFileExtensions.Except(SelectedIncludeExlude.Extensions));
                    _isExtensionsPopupVisible = value;
                    RaisePropertyChanged("IsExtensionsPopupVisible");
                }
            }
        }

        public bool IsIncludeEmptyTextVisible => Settings.Included.Count() == 0;

        public ObservableCollection<string> ManagmentClasses
        {
            get { return _managmentClasses; }
            set
            {
                _managmentClasses = value;
                RaisePropertyChanged("ManagmentClasses");
            }
        }

        public DirectoryItemViewModel RootDirectoryItemViewModel
        {
            get { return _rootDirectoryItemViewModel; }
            set
            {
                _rootDirectoryItemViewModel = value;
                RaisePropertyChanged("RootDirectoryItemViewModel");
            }
        }

        /// <summary>
        /// Once set, the selection can't be cleared, because the setter ignores null; while unset,
        /// each read returns a new empty entry, so changes made to it are not kept.
        /// </summary>
        public IncludeExcludeViewModel SelectedIncludeExlude
        {
            get
            {
                if (_selectedIncludeExlude == null)
                {
                    //for designer purposes
                    return new IncludeExcludeViewModel();
                }
                return _selectedIncludeExlude;
            }
            set
            {
                if (value == null)
                    return;

                _selectedIncludeExlude = value;
                RaisePropertyChanged("SelectedIncludeExlude");
            }
        }

        public Settings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                RaisePropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Copied from the entry chosen by a show-popup command; it is passed to each tree node
        /// built by InitDirectoryTreeView and decides whether children stay enabled when the target
        /// node is checked.
        /// </summary>
        protected IncludeExcludeEntryType IncludeExcludeEntryType { get; set; }
        public ICommand AddExtensionClick { get; set; }
        public ICommand AvailableExtensionsMouseDoubleClick { get; set; }
        public ICommand CloseDirectoriesPopupClick { get; set; }
        public ICommand CloseExtensionsPopupClick { get; set; }
        public ICommand DeleteExtensionClick { get; set; }
        public ICommand NewIncludeExcludeClick { get; set; }
        public ICommand RemoveIncludeExcludeClick { get; set; }
        public ICommand SelectedExtensionsMouseDoubleClick { get; set; }
        public ICommand ShowDirectoriesPopup { get; set; }
        public ICommand ShowExtensionsPopup { get; set; }

        /// <summary>
        /// Rebuilds the tree and walks it to the node for the entry's path. For "C:\Data\...\" the
        /// path matches the drive pattern, splits into "C:", "Data" and "...", and the trailing
        /// "\...\" marks subdirectories, so "..." is dropped. The walk then visits the nodes for
        /// "C:\" and "C:\Data\", expanding each, and checks the last one. Paths that are empty or
        /// don't start with a letter or "*" followed by ":\" leave the tree only freshly built.
        /// </summary>
        protected void ExpandDirectoryTreeToDirectory(IncludeExcludeViewModel includeExcludeDirectory)
        {
            InitDirectoryTreeView();

            if (!string.IsNullOrEmpty(includeExcludeDirectory.Path))
            {
                var regexp = @"^[\*a-zA-Z]:\\";

                if (Regex.IsMatch(includeExcludeDirectory.Path, regexp, RegexOptions.IgnoreCase))
                {
                    var directories =
                        includeExcludeDirectory.Path.Split(new[] { Path.DirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries);

                    // Matches a path ending in "\...\", the marker for including subdirectories.
                    var matchRegularExpression = @"\\\.\.\.\\$";

                    bool includeSubdirectories = Regex.IsMatch(includeExcludeDirectory.Path,
                        matchRegularExpression, RegexOptions.IgnoreCase);

                    if (includeSubdirectories)
                    {
                        //removing sub directories from last directory
                        directories = directories.Take(directories.Length - 1).ToArray();
                    }

                    // A path starting with "*:\" starts at the root, so its first segment "*:"
                    // finds the "(Everywhere)" node, whose FullName is "*:\"; other paths start at
                    // that node's children.
                    DirectoryItemViewModel currentDirectoryItemViewModel =
                        includeExcludeDirectory.Path.StartsWith(@"*:\")
                            ? RootDirectoryItemViewModel
                            : (DirectoryItemViewModel)RootDirectoryItemViewModel.Children[0];

                    var fullName = string.Empty;

                    // fullName grows by one segment per pass, and the first child whose FullName
                    // is a case-insensitive prefix of it is taken as the next node.
                    for (var i = 0; i < directories.Length; i++)
                    {
                        fullName += directories[i] + Path.DirectorySeparatorChar;

                        //filter catalogs
                        currentDirectoryItemViewModel =
                            (DirectoryItemViewModel)
                            currentDirectoryItemViewModel.Children.FirstOrDefault(
                                c => fullName.StartsWith(((DirectoryItemViewModel)c).FullName,
                                    StringComparison.CurrentCultureIgnoreCase));

                        //if object is null it could mean that programmer
                        //set path which is not present for current computer
                        //we return to prevent of unhandled exception
                        if (currentDirectoryItemViewModel == null)
                            return;

                        // Each node on the way is expanded, so the target node is visible when the
                        // popup opens.
                        currentDirectoryItemViewModel.IsExpanded = true;

                        //if last directory set it as checked
                        if (i == directories.Length - 1)
                        {
                            currentDirectoryItemViewModel.IncludeSubdirectories = includeSubdirectories;

                            // Children stay enabled only for Include entries.
                            bool childrenEnabled = IncludeExcludeEntryType == IncludeExcludeEntryType.Include;

                            // After checking the target, the exclude entries whose paths start
                            // with its FullName are gathered, so those subfolders show as
                            // unchecked inside the included tree.
                            currentDirectoryItemViewModel.Check(true, childrenEnabled, true);

                            //prepare directories for uncheck
                            IList<string> directoriesToUnCheck =
                                Excluded.Where(e => e.Path.StartsWith(currentDirectoryItemViewModel.FullName, StringComparison.OrdinalIgnoreCase))
                                    .Select(e => e.Path)
                                    .ToList();

                            currentDirectoryItemViewModel.UnCheckChildren(directoriesToUnCheck);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the root on every call, so earlier expansion and check state is discarded. The
        /// root gets one child, "(Everywhere)", whose FullName "*:\" is the all-disks pattern that
        /// the path walk and the entry patterns use.
        /// </summary>
        protected void InitDirectoryTreeView()
        {
            RootDirectoryItemViewModel = new DirectoryItemViewModel(false, IncludeExcludeEntryType, TreeViewItemType.MyPc);
            //adding the All disk search option

            var allDiskSearch = new DirectoryItemViewModel(true, IncludeExcludeEntryType, TreeViewItemType.MyPc)
            {
                Name = "(Everywhere)",
                //This is specific to all disk search 
                FullName = @"*:\",
            };

            // Only this node's check event is subscribed here; OnDirectoryChecked receives the
            // node that raised it as sender.
            allDiskSearch.OnDirectoryChecked += OnDirectoryChecked;

            allDiskSearch.IsExpanded = true;
            RootDirectoryItemViewModel.Children.Add(allDiskSearch);
        }

        /// <summary>
        /// Builds the new extension from the current search text and adds it to both the master
        /// list and the end of the visible list, not at its alphabetical place; the add button is
        /// then hidden because the text now has a match.
        /// </summary>
        protected void OnAddExtensionClick(object sender)
        {
            try
            {
                var newExtension = new FileExtension(ExtensionSearchText);
                _allAvailableFileExtensions.Add(newExtension);
                AvailableExtensions.Add(newExtension);
                IsAddExtensionVisible = false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnAddExtensionClick error: ");
            }
        }

        /// <summary>
        /// Moves a double-clicked available extension into the selected entry. For an ordinary
        /// extension, selecting it next to the "*.*" wildcard sends the wildcard back: with
        /// selected {*.*}, double-clicking pdf gives {*.*, pdf}, the count is 2, so *.* returns to
        /// the available list in sorted position, leaving {pdf}. Choosing "*.*" instead returns
        /// every selected extension to the available list and leaves only the wildcard selected.
        /// </summary>
        protected void OnAvailableExtensionsMouseDoubleClick(FileExtension selectedExtension)
        {
            try
            {
                if (selectedExtension != null)
                {
                    if (selectedExtension.Extension.Equals("*.*") == false)
                    {
                        // The object moved is the master list's instance with the same Extension
                        // text; if none exists, First throws and the move is only logged.
                        var extensionToMove =
                            _allAvailableFileExtensions.First(e => e.Extension == selectedExtension.Extension);

                        AvailableExtensions.Remove(extensionToMove);

                        SelectedIncludeExlude.AddExtension(extensionToMove);

                        if (SelectedIncludeExlude.Extensions.Count > 1)
                        {
                            //when * was selected it should be removed throught this way
                            if (SelectedIncludeExlude.Extensions.Any(e => e.Extension.Equals("*.*")))
                            {
                                var asteriskExtension =
                                    SelectedIncludeExlude.Extensions.First(e => e.Extension.Equals("*.*"));
                                SelectedIncludeExlude.RemoveExtension(asteriskExtension);
                                AddToAvailableExtensions(asteriskExtension);
                            }
                        }
                        // Raised so the bindings read the selected entry's extension list again.
                        RaisePropertyChanged("SelectedIncludeExlude");
                    }
                    else if (selectedExtension.Extension.Equals("*.*"))
                    {
                        //remove all extensions from selected
                        foreach (var extension in SelectedIncludeExlude.Extensions.ToList())
                        {
                            AddToAvailableExtensions(extension);
                            SelectedIncludeExlude.RemoveExtension(extension);
                        }

                        var extensionToMove =
                            _allAvailableFileExtensions.First(e => e.Extension == selectedExtension.Extension);

                        AvailableExtensions.Remove(extensionToMove);

                        SelectedIncludeExlude.AddExtension(extensionToMove);


                        RaisePropertyChanged("SelectedIncludeExlude");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnAvailableExtensionsMouseDoubleClick error: ");
            }
        }

        /// <summary>
        /// Removes the extension from both lists; entries that already hold it keep it.
        /// </summary>
        protected void OnDeleteExtensionClick(FileExtension fileExtension)
        {
            try
            {
                if (fileExtension != null)
                {
                    AvailableExtensions.Remove(fileExtension);

                    _allAvailableFileExtensions.Remove(fileExtension);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnDeleteExtensionClick error:");
            }
        }

        /// <summary>
        /// Handles a checked or unchecked tree node in two cases. A node whose parent is checked
        /// edits exclusions: unchecking a node that includes subdirectories adds a new exclude
        /// entry; unchecking or checking a node without subdirectories updates the Path of an
        /// existing exclude entry with the same root; checking a node with subdirectories removes
        /// that exclude entry. Any other node sets or clears the selected entry's Path.
        /// </summary>
        protected void OnDirectoryChecked(object sender, DirectoryItemCheckedEventArgs e)
        {
            var excluded = Excluded;
            var included = Included;

            var directoryItemViewModel = (DirectoryItemViewModel)sender;

            if (directoryItemViewModel.ParentDirectory != null &&
               directoryItemViewModel.ParentDirectory.IsChecked)
            {
                if (directoryItemViewModel.IsChecked == false ||
                   (directoryItemViewModel.IsChecked && directoryItemViewModel.IncludeSubdirectories == false))
                {
                    //update or create exclude object with given directory
                    if (directoryItemViewModel.IncludeSubdirectories == false)
                    {
                        // Excluded builds new wrappers on every read, so excluded is taken once at the
                        // start and searched by each branch.
                        var excludeDirectory = excluded.FirstOrDefault(d => d.RootDirectorySearchPath == directoryItemViewModel.FullName);

                        if (excludeDirectory != null)
                        {
                            excludeDirectory.Path = directoryItemViewModel.IncludeExcludePattern;

                            RaisePropertyChanged("Excluded");
                            RaisePropertyChanged("IsExcludeEmptyTextVisible");
                        }
                    }
                    else
                    {
                        // This branch runs only for an unchecked node that includes
                        // subdirectories, since a checked one fails the condition above.
                        var excludeSubdirectories = new IncludeExclude(directoryItemViewModel.IncludeExcludePattern,
                            IncludeExcludeEntryType.Exclude,
                            true);

                        // The new exclude entry gets the master list's "*" extension, so it covers
                        // every file type under that folder.
                        excludeSubdirectories.Extensions.Add(
                            _allAvailableFileExtensions.FirstOrDefault(ex => ex.Id.Equals("*")));

                        Settings.IncludesExcludes.Add(excludeSubdirectories);

                        RaisePropertyChanged("Excluded");
                        RaisePropertyChanged("IsExcludeEmptyTextVisible");
                    }
                }
                else if (directoryItemViewModel.IsChecked)
                {
                    var excludeDirectory = excluded.FirstOrDefault(d => d.RootDirectorySearchPath == directoryItemViewModel.FullName);

                    if (excludeDirectory != null)
                    {
                        // The wrapper's underlying IncludeExclude is what is removed from the
                        // settings.
                        Settings.IncludesExcludes.Remove(excludeDirectory.IncludeExclude);

                        RaisePropertyChanged("Excluded");
                        RaisePropertyChanged("IsExcludeEmptyTextVisible");
                    }
                }
            }
            else
            {
                // Reached when the node has no parent or an unchecked parent, so it is the
                // directory the selected entry points at.
                if (directoryItemViewModel.IsChecked)
                {
                    var directoryPattern = directoryItemViewModel.IncludeExcludePattern;
                    SelectedIncludeExlude.Path = directoryPattern;
                }
                else
                {
                    SelectedIncludeExlude.Path = string.Empty;
                }

                RaisePropertyChanged("Included");
                RaisePropertyChanged("IsIncludeEmptyTextVisible");
                RaisePropertyChanged("Excluded");
                RaisePropertyChanged("IsExcludeEmptyTextVisible");
            }
        }

        /// <summary>
        /// A new entry starts with an empty path and a new "*" extension object, not the master
        /// list's instance, and only the list for its type is refreshed.
        /// </summary>
        protected void OnNewIncludeExcludeClick(IncludeExcludeEntryType entryType)
        {
            try
            {
                var newIncludeExclude = new IncludeExclude(string.Empty, entryType, true);
                newIncludeExclude.Extensions.Add(new FileExtension("*"));

                Settings.IncludesExcludes.Add(newIncludeExclude);

                RefreshList(entryType);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnNewIncludeExcludeClick error:");
            }
        }

        /// <summary>
        /// Removes the wrapped settings object and re-announces only the list matching the removed
        /// entry's type.
        /// </summary>
        protected void OnRemoveIncludeExcludeClick(IncludeExcludeViewModel includeExcludeViewModel)
        {
            try
            {
                Settings.IncludesExcludes.Remove(includeExcludeViewModel.IncludeExclude);
                RefreshList(includeExcludeViewModel.Type);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnRemoveIncludeExcludeClick error:");
            }
        }

        /// <summary>
        /// Moves a double-clicked selected extension back to the available list; the "*.*" wildcard
        /// is ignored here, so it can only be replaced by choosing another extension. When the last
        /// one leaves, e.g. selected {pdf} becomes empty, the master "*" extension is put back into
        /// the entry and its copy is removed from the available list, so an entry is not left with
        /// no extensions.
        /// </summary>
        protected void OnSelectedExtensionsMouseDoubleClick(FileExtension selectedExtension)
        {
            try
            {
                if (selectedExtension != null && !selectedExtension.Extension.Equals("*.*"))
                {
                    var extensionToMove =
                        _allAvailableFileExtensions.First(e => e.Extension == selectedExtension.Extension);
                    AddToAvailableExtensions(extensionToMove);
                    SelectedIncludeExlude.RemoveExtension(extensionToMove);

                    if (SelectedIncludeExlude.Extensions.Count == 0)
                    {
                        var asteriskExtension = _allAvailableFileExtensions.FirstOrDefault(e => e.Id.Equals("*"));
                        if (asteriskExtension != null)
                        {
                            SelectedIncludeExlude.AddExtension(asteriskExtension);
                            //remove * from available extensions as * is moved to selected
                            var asteriskExtensionInAvailableList = AvailableExtensions.FirstOrDefault(e => e.Id.Equals("*"));

                            AvailableExtensions.Remove(asteriskExtensionInAvailableList);
                        }


                    }

                    RaisePropertyChanged("SelectedIncludeExlude");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnSelectedExtensionsMouseDoubleClick error:");
            }
        }

        /// <summary>
        /// Only entries whose pattern can be shown as a tree open the popup; the selection and type
        /// are stored first because the visibility setter reads them to rebuild the tree.
        /// </summary>
        protected void OnShowDirectoriesPopup(IncludeExcludeViewModel includeExclude)
        {
            try
            {
                if (includeExclude.CanPatternBePresentedAsTree)
                {
                    SelectedIncludeExlude = includeExclude;
                    IncludeExcludeEntryType = includeExclude.Type;

                    IsDirectoriesPopupVisible = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnShowDirectoriesPopup error: ");
            }
        }

        /// <summary>
        /// The selection and type are stored before the flag, because the visibility setter builds
        /// the available list from the selected entry.
        /// </summary>
        protected void OnShowExtensionsPopup(IncludeExcludeViewModel includeExclude)
        {
            try
            {
                SelectedIncludeExlude = includeExclude;
                IncludeExcludeEntryType = includeExclude.Type;

                IsExtensionsPopupVisible = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnShowExtensionsPopup error:");
            }
        }

        /// <summary>
        /// Include changes refresh only the included list and its empty text, and all others
        /// refresh the excluded pair.
        /// </summary>
        protected void RefreshList(IncludeExcludeEntryType entryType)
        {
            if (entryType == IncludeExcludeEntryType.Include)
            {
                RaisePropertyChanged("Included");
                RaisePropertyChanged("IsIncludeEmptyTextVisible");
            }
            else
            {
                RaisePropertyChanged("Excluded");
                RaisePropertyChanged("IsExcludeEmptyTextVisible");
            }
        }

        /// <summary>
        /// Scans the visible list, which is kept sorted, comparing Extension text with
        /// culture-aware, case-insensitive string.Compare. With [doc, txt] and pdf, "doc" sorts
        /// before it and "txt" after, so pdf goes in at index 1. An equal entry stops the insert,
        /// and anything sorting after every entry goes at the end.
        /// </summary>
        private void AddToAvailableExtensions(FileExtension fileExtension)
        {
            //insert extension keeping alphabetical order
            for (var i = 0; i < AvailableExtensions.Count; i++)
            {
                int compareResult = string.Compare(AvailableExtensions[i].Extension, fileExtension.Extension, true);
                if (compareResult == 0)
                {
                    //extension already exists
                    return;
                }

                if (compareResult > 0)
                {
                    AvailableExtensions.Insert(i, fileExtension);
                    return;
                }

            }

            AvailableExtensions.Add(fileExtension);
        }

        /// <summary>
        /// Closing writes the field directly, because the property setter ignores changes while the
        /// popup is open.
        /// </summary>
        private void OnCloseDirectoriesPopupClick()
        {
            if (_isDirectoriesPopupVisible)
            {
                _isDirectoriesPopupVisible = false;
                RaisePropertyChanged("IsDirectoriesPopupVisible");
            }
        }

        /// <summary>
        /// Same as the directories popup: the setter only acts while closed, so closing clears the
        /// field directly and notifies.
        /// </summary>
        private void OnCloseExtensionsPopupClick()
        {
            if (_isExtensionsPopupVisible)
            {
                _isExtensionsPopupVisible = false;
                RaisePropertyChanged("IsExtensionsPopupVisible");
            }
        }
    }
}
