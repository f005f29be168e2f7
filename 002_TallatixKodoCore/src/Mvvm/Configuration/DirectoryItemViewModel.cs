/*
 * Models one node of a directory tree used to pick include or exclude paths: the wildcard root
 * "*:\" lists fixed and network drives, and every other node lists its subdirectories when
 * LoadChildren runs. Each node is unchecked, checked with subdirectories or checked without them,
 * and IncludeExcludePattern turns that state into a path pattern. The IsChecked setter chooses the
 * next state and then calls Check, which writes the flag and pushes state down through the loaded
 * children. A static CurrentDirectory records the last checked node not covered by a checked
 * parent, so checking another node resets the previous one, and OnDirectoryChecked reports each
 * change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Mvvm.Configuration.Events;
using System;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class DirectoryItemViewModel : TreeViewItemViewModel
    {
        public DirectoryItemViewModel(bool addDummy, IncludeExcludeEntryType includeExcludeEntryType, TreeViewItemType treeViewItemType) : base(addDummy, treeViewItemType)
        {
            // New nodes start enabled and including subdirectories, so an untouched node's pattern
            // ends in the recursive suffix.
            IsEnabled = true;
            IncludeSubdirectories = true;
            IncludeExcludeEntryType = includeExcludeEntryType;
        }

        public DirectoryItemViewModel(bool addDummy, DirectoryInfo directoryInfo, IncludeExcludeEntryType includeExcludeEntryType, TreeViewItemType treeViewItemType) : this(addDummy, includeExcludeEntryType, treeViewItemType)
        {
            Name = directoryInfo.Name;
            FullName = directoryInfo.FullName;
        }

        public DirectoryItemViewModel(bool addDummy, DirectoryInfo directoryInfo, DirectoryItemViewModel parentDirectory, IncludeExcludeEntryType includeExcludeEntryType, TreeViewItemType treeViewItemType) : this(addDummy, directoryInfo, includeExcludeEntryType, treeViewItemType)
        {
            ParentDirectory = parentDirectory;
        }

        /// <summary>
        /// Writes _isChecked directly, bypassing the IsChecked setter's state rules and
        /// OnDirectoryChecked. It recurses into children with expandAfterCheck false, so only the
        /// starting node expands.
        /// </summary>
        public void Check(bool isChecked, bool childrenEnabled, bool expandAfterCheck)
        {
            _isChecked = isChecked;

            // During the cascade, a child whose parent is checked does not replace
            // CurrentDirectory.
            if (IsEnabled && (ParentDirectory == null || !ParentDirectory.IsChecked))
            {
                CurrentDirectory = this;
            }
            if(expandAfterCheck && !IsExpanded)
            {
                IsExpanded = true;
            }

            RaisePropertyChanged("IsChecked");

            if (Children.Count > 0)
            {
                foreach (var directory in Children.OfType<DirectoryItemViewModel>())
                {
                    directory.IncludeSubdirectories = IncludeSubdirectories;
                    directory.IsEnabled = childrenEnabled;

                    // A child is checked only when this node is checked and includes
                    // subdirectories; a node checked without subdirectories leaves every child
                    // unchecked, though each child still takes childrenEnabled.
                    var parentIsChecked = _isChecked && IncludeSubdirectories;
                    if (ParentDirectory != null && ParentDirectory.IsChecked && !IncludeSubdirectories)
                    {
                        parentIsChecked = false;
                    }

                    directory.Check(parentIsChecked, childrenEnabled, false);
                }
            }
        }

        /// <summary>
        /// Only direct children are compared, using each child's current pattern,
        /// case-insensitively in the current culture. An entry containing "\..." unchecks the child
        /// and keeps its subdirectories; any other match checks it without subdirectories. Either
        /// way its own children are disabled and it expands.
        /// </summary>
        public void UnCheckChildren(IList<string> excludedDirectoryNames)
        {
            foreach (var directory in Children)
            {
                var directoryItemViewModel = (DirectoryItemViewModel)directory;
                if (excludedDirectoryNames.Any(d => d.Equals(directoryItemViewModel.IncludeExcludePattern, StringComparison.CurrentCultureIgnoreCase)))
                {
                    var includeSubdir = excludedDirectoryNames.FirstOrDefault(d => d.Equals(directoryItemViewModel.IncludeExcludePattern, StringComparison.CurrentCultureIgnoreCase)).Contains(@"\...");
                    directoryItemViewModel.IncludeSubdirectories = includeSubdir;
                    directoryItemViewModel.Check(!includeSubdir, false, true);
                }
            }
        }

        protected override void LoadChildren()
        {
            try
            {
                // The getter appends the trailing backslash, so a stored "*:" also matches.
                if (FullName.Equals(@"*:\"))
                {
                    foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Network))
                    {
                        // Drive nodes get the hard disk or network type; under a checked parent
                        // each new child is checked too, and enabled only for include lists.
                        var driveViewModel = new DirectoryItemViewModel(true, new DirectoryInfo(drive.RootDirectory.Name), this, IncludeExcludeEntryType, drive.DriveType == DriveType.Fixed ? TreeViewItemType.HardDisk : TreeViewItemType.NetworkDriver);
                        driveViewModel.OnDirectoryChecked += OnDirectoryChecked;
                        if (IsChecked)
                        {
                            var driveIsEnabled = IncludeExcludeEntryType == IncludeExcludeEntryType.Include;
                            driveViewModel.IsEnabled = driveIsEnabled;
                            driveViewModel.Check(IsChecked, driveIsEnabled, false);
                        }
                        Children.Add(driveViewModel);
                    }
                }
                else
                {
                    DirectoryInfo directory = new DirectoryInfo(FullName);
                    foreach (var subdirectory in directory.GetDirectories())
                    {
                        // A subdirectory that throws UnauthorizedAccessException is skipped and
                        // the loop continues; an error enumerating this directory itself ends the
                        // listing and keeps the children already added.
                        try
                        {
                            var directoryViewModel = new DirectoryItemViewModel(true, subdirectory, this, IncludeExcludeEntryType, TreeViewItemType.Folder);
                            directoryViewModel.OnDirectoryChecked = OnDirectoryChecked;
                            if (IsChecked)
                            {
                                var isEnabled = IncludeExcludeEntryType == IncludeExcludeEntryType.Include;
                                directoryViewModel.IsEnabled = isEnabled;
                                directoryViewModel.Check(IsChecked, isEnabled, false);
                            }
                            Children.Add(directoryViewModel);
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            base.LoadChildren();
        }

        /// <summary>
        /// Static, so one value is shared by every node in the process, across all trees.
        /// </summary>
        public static DirectoryItemViewModel CurrentDirectory { get; set; }

        /// <summary>
        /// Invoked by the IsChecked setter after each change; the argument tells whether another
        /// CurrentDirectory was unchecked first.
        /// </summary>
        public EventHandler<DirectoryItemCheckedEventArgs> OnDirectoryChecked;

        private string _fullName;
        public string FullName
        {
            // Null reads as empty, and a missing trailing backslash is added: "C:\Data" reads as
            // "C:\Data\".
            get => _fullName == null ? string.Empty : !_fullName.EndsWith(@"\") ? _fullName + @"\" : _fullName;
            set => _fullName = value;
        }

        public IncludeExcludeEntryType IncludeExcludeEntryType { get; set; }

        public string IncludeExcludePattern
        {
            get
            {
                if (string.IsNullOrEmpty(FullName))
                {
                    return null;
                }

                if (!IncludeSubdirectories)
                {
                    return FullName;
                }

                // Example: "C:\Data\" plus "\...\" gives "C:\Data\\...\", and the replace
                // collapses the double backslash to "C:\Data\...\".
                return (FullName + @"\...\").Replace(@"\\", @"\");
            }
        }
        public bool IncludeSubdirectories { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                bool nextDirectoryNotTheSame = false;
                // Under a parent checked with subdirectories, the requested value and
                // IncludeSubdirectories pick the next state; from checked with subdirectories,
                // sets of false, true, false give unchecked, checked without subdirectories, then
                // checked with subdirectories again.
                if (ParentDirectory != null && ParentDirectory.IsChecked && ParentDirectory.IncludeSubdirectories)
                {
                    if (IncludeSubdirectories && !value)
                    {
                        IncludeSubdirectories = true;
                        _isChecked = false;
                    }
                    else if (IncludeSubdirectories && value)
                    {
                        IncludeSubdirectories = false;
                        _isChecked = true;
                    }
                    else
                    {
                        IncludeSubdirectories = true;
                        _isChecked = true;
                    }

                    // Children stay enabled only for an include entry that is now checked.
                    var enabled = IncludeExcludeEntryType == IncludeExcludeEntryType.Include ? _isChecked : false;
                    Check(_isChecked, enabled, true);
                }
                else
                {
                    // A different previous CurrentDirectory is first reset to unchecked with
                    // subdirectories and enabled children.
                    if (CurrentDirectory != null && CurrentDirectory != this)
                    {
                        CurrentDirectory.IncludeSubdirectories = true;
                        CurrentDirectory.Check(false, true, false);
                        nextDirectoryNotTheSame = true;
                    }

                    // From checked with subdirectories, sets of false, false, true give checked
                    // without subdirectories, unchecked, then checked with subdirectories.
                    if (IncludeSubdirectories && value)
                    {
                        IncludeSubdirectories = true;
                        _isChecked = true;
                    }
                    else if (IncludeSubdirectories && !value)
                    {
                        _isChecked = true;
                        IncludeSubdirectories = false;
                    }
                    else
                    {
                        _isChecked = value;
                        IncludeSubdirectories = value;
                    }

                    // Unchecked nodes leave their children enabled; checked ones do so only for
                    // include entries.
                    var enabled = !_isChecked ? true : IncludeExcludeEntryType == IncludeExcludeEntryType.Include;
                    Check(_isChecked, enabled, true);
                }

                OnDirectoryChecked(this, new DirectoryItemCheckedEventArgs(nextDirectoryNotTheSame));
            }
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public DirectoryItemViewModel ParentDirectory { get; private set; }
        /// <summary>
        /// Follows ParentDirectory up to the topmost ancestor, or returns this node when it has no
        /// parent.
        /// </summary>
        public DirectoryItemViewModel RootDirectory => ParentDirectory != null ? ParentDirectory.RootDirectory : this;
    }
}
