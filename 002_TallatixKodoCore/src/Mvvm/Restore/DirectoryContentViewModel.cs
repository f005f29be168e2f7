/*
 * Holds the file list shown for either the selected restore directory or a search result, and
 * tracks which of the two it shows. Each directory selection change is routed into
 * DirectoryContentChanged, which replaces FilesInDirectory with that directory's files.
 * SetSearchResult replaces the list with search results instead. GetCheckedFile then gathers the
 * files to restore, falling back to a checked version when a file itself is unchecked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Enums;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class DirectoryContentViewModel : ViewModel
    {
        private FileSource _currentFileSource;
        private ObservableCollection<RestoreFileViewModel> _filesInDirectory;
        private bool _isCheckedCheckAll;

        public DirectoryContentViewModel()
        {
            IsCheckedCheckAll = false;
            CheckAll = new RelayCommand<bool>(CheckAllChanged);
            DirectoryItemViewModel.SelectedDirectoryChanged += d => { DirectoryContentChanged(d); };
        }

        protected internal DirectoryItemViewModel DirectoryItemViewModel { get; private set; }

        public FileSource CurrentFileSource
        {
            get { return _currentFileSource; }
            protected set
            {
                _currentFileSource = value;
                RaisePropertyChanged("CurrentFileSource");
                // ShowDeviceName is derived from the source, so a change to it is raised here too.
                RaisePropertyChanged("ShowDeviceName");
            }
        }

        public ObservableCollection<RestoreFileViewModel> FilesInDirectory
        {
            get { return _filesInDirectory; }
            set
            {
                _filesInDirectory = value;
                RaisePropertyChanged("FilesInDirectory");
            }
        }

        public bool IsCheckedCheckAll
        {
            get { return _isCheckedCheckAll; }
            set
            {
                _isCheckedCheckAll = value;
                RaisePropertyChanged("IsCheckedCheckAll");
            }
        }

        public Visibility ShowDeviceName
        {
            get
            {
                // Visible only while the list holds a search result.
                if (CurrentFileSource == FileSource.Search)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public ICommand CheckAll { get; set; }

        public void DirectoryContentChanged(DirectoryItemViewModel directoryItemViewModel)
        {
            // Leaving a search result first clears the checks on the search files. This also
            // happens when the new selection is null.
            if (CurrentFileSource == FileSource.Search)
            {
                CheckAllChanged(false);
            }

            // A null selection keeps the current list.
            if (directoryItemViewModel == null)
            {
                return;
            }
            DirectoryItemViewModel = directoryItemViewModel;
            FilesInDirectory = directoryItemViewModel.GetFilesInDirectory();
            CurrentFileSource = FileSource.Directory;
            // The check-all flag is reset for the new list.
            IsCheckedCheckAll = false;
        }

        /// <summary>
        /// Requires FilesInDirectory to be set, because the loop enumerates it directly.
        /// </summary>
        public List<RestoreFileViewModel> GetCheckedFile()
        {
            var checkedFiles = new List<RestoreFileViewModel>();
            foreach (var file in FilesInDirectory)
            {
                // A checked file is taken as is. For an unchecked file, GetLastVersion supplies
                // its earliest-dated checked version, if any.
                if (file.IsChecked)
                {
                    checkedFiles.Add(file);
                }
                else if (file.FileVersions != null)
                {
                    var lastVersion = file.GetLastVersion();
                    if (lastVersion != null)
                    {
                        checkedFiles.Add(lastVersion);
                    }
                }
            }
            return checkedFiles;
        }

        public void RefreshView()
        {
            if (FilesInDirectory != null)
            {
                // Clears every check. Refresh then re-raises FileExists and clears the checks on
                // each file's versions.
                FilesInDirectory.ToList().ForEach(f =>
                {
                    f.IsChecked = false;
                    f.Refresh();
                });
            }
        }

        public void Reset()
        {
            // Drops both the selected directory and its file list.
            DirectoryItemViewModel = null;
            FilesInDirectory = null;
        }

        public void SetSearchResult(ObservableCollection<RestoreFileViewModel> searchResult)
        {
            FilesInDirectory = searchResult;
            CurrentFileSource = FileSource.Search;
            IsCheckedCheckAll = false;
        }

        /// <summary>
        /// Sets every file's check state through IsChecked, which keeps CheckingCounter in step. A
        /// null list is ignored, and errors are logged rather than rethrown.
        /// </summary>
        protected void CheckAllChanged(bool isChecked)
        {
            try
            {
                if (FilesInDirectory == null)
                {
                    return;
                }
                foreach (var file in FilesInDirectory)
                {
                    file.IsChecked = isChecked;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CheckAllChanged error:");
            }
        }
    }
}
