/*
 * Represents one backed-up folder in the restore tree of a device at a chosen point in time,
 * loading subfolders and files on demand through ApiProxyService. Files are queried one of two
 * ways depending on whether the device is encrypted: GetFilesList, addressed by device GUID and
 * UrlPath, or GetFileFromWorkstation, addressed by FileSpace, FullName and the workstation.
 * Subfolders always come from GetDirectoryFromWorkstation. LoadChildrenSynch adds children in
 * small batches on the UI thread under a shared lock, GetFilesInDirectory caches the file list
 * behind IsFilesLoaded, and GetCheckedFiles and GetCheckedTopDirectories walk the tree
 * recursively. New children and files take this folder's checked state, point in time, workstation
 * and deleted-items setting.
 */
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Infrastructure.Networking;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class TsmDirectoryItemViewModel : DirectoryItemViewModel
    {
        public TsmDirectoryItemViewModel(string name, string fullName, TreeViewItemViewModel parent, string fileSpace, Workstation workstation, DateTime pointInTime, bool isChecked, bool isDeleted, bool showDeleted) : base(true, TreeViewItemType.Folder)
        {
            // Starting false means the first GetFilesInDirectory call queries the server.
            IsFilesLoaded = false;
            Name = name;
            Parent = parent;
            FullName = fullName;
            FileSpace = fileSpace;
            _pointInTime = pointInTime;
            _workstation = workstation;
            IsChecked = isChecked;
            IsDeleted = isDeleted;
            ShowDeleted = showDeleted;
        }

        /// <summary>
        /// Collects the files to restore from this folder and, recursively, from its
        /// TsmDirectoryItemViewModel children.
        /// </summary>
        public override List<RestoreFileViewModel> GetCheckedFiles()
        {
            var list = new List<RestoreFileViewModel>();
            // Marks a checked folder whose children were never loaded. Its files come straight
            // from the server here, and the per-file IsChecked flags in Files are then ignored for
            // this folder, although checked file versions still count.
            var fetched = IsChecked && !IsLoaded;
            if (fetched)
            {
                using (var apiProxyService = new ApiProxyService())
                {
                    apiProxyService.Connect();

                    if (!DeviceItemViewModel.Device.Encrypted)
                    {
                        // Queries with a trailing "*" pattern on this folder's path, passing true
                        // where GetFilesInDirectory passes ShowDeleted, so deleted entries are
                        // requested too.
                        foreach (var elem in apiProxyService.GetFileFromWorkstation(FileSpace, FullName + "*", _pointInTime, _workstation, true, int.MaxValue, 1))
                        {
                            list.Add(new RestoreFileViewModel(DeviceItemViewModel, IsChecked, false, elem));
                        }
                    }
                    else if (DeviceItemViewModel.Device.Encrypted)
                    {
                        foreach (Element elem in apiProxyService.GetFilesList(DeviceItemViewModel.DeviceGuid, UrlPath, _pointInTime, false))
                        {
                            list.Add(new RestoreFileViewModel(DeviceItemViewModel, IsChecked, false, elem, FileSpace, RestoreSourceType.TSMEncrypted));
                        }
                        // Loads the subfolders synchronously so the child loop below has folders
                        // to recurse into.
                        LoadChildrenSynch();
                    }
                }
            }
            // A checked folder whose own file list was never opened, and whose files were not
            // fetched above, is loaded now, so its files, all checked, are included.
            if (IsChecked && !IsFilesLoaded && !fetched)
            {
                GetFilesInDirectory();
            }
            if (IsFilesLoaded)
            {
                // Checked files not fetched above and any checked older versions of each file
                // are returned.
                foreach (var file in Files)
                {
                    if (file.IsChecked && !fetched)
                    {
                        list.Add(file);
                    }
                    if (file.FileVersions != null)
                    {
                        foreach (var fileVersion in file.FileVersions)
                        {
                            if (fileVersion.IsChecked)
                            {
                                list.Add(fileVersion);
                            }
                        }
                    }
                }
            }
            // Recursion reaches only children already present in Children; a subfolder that was
            // never loaded contributes nothing beyond what the fetch above returned.
            foreach (var child in Children.OfType<TsmDirectoryItemViewModel>())
            {
                list.AddRange(child.GetCheckedFiles());
            }
            return list;
        }

        /// <summary>
        /// Returns the highest checked folders: a checked folder is returned alone without its
        /// descendants, while an unchecked one is searched through. For A (unchecked) with children
        /// B (checked, with checked child C) and D (unchecked, with checked child E), the result is
        /// [B, E].
        /// </summary>
        public override List<DirectoryItemViewModel> GetCheckedTopDirectories()
        {
            List<DirectoryItemViewModel> list = new List<DirectoryItemViewModel>();
            if (IsChecked)
            {
                list.Add(this);
            }
            else
            {
                foreach (ITreeViewItemViewModel child in Children)
                {
                    var tsmDirectoryItemViewModel = child as TsmDirectoryItemViewModel;
                    if (tsmDirectoryItemViewModel != null)
                    {
                        list.AddRange(tsmDirectoryItemViewModel.GetCheckedTopDirectories());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds Files once and returns the cached collection on later calls while IsFilesLoaded
        /// stays true.
        /// </summary>
        public override ObservableCollection<RestoreFileViewModel> GetFilesInDirectory()
        {
            if (!IsFilesLoaded)
            {
                // Files is replaced before the query; if the query throws, IsFilesLoaded stays
                // false and the next call tries again from an empty collection.
                Files = new ObservableCollection<RestoreFileViewModel>();
                using (var apiProxyService = new ApiProxyService())
                {
                    apiProxyService.Connect();
                    if (DeviceItemViewModel.IsEncrypted)
                    {
                        var filesList = apiProxyService.GetFilesList(DeviceItemViewModel.Device.Guid, UrlPath, _pointInTime, false);
                        // The encrypted listing is filtered here for deleted entries, whereas the
                        // other branch passes ShowDeleted to the server query instead.
                        if (!ShowDeleted)
                        {
                            filesList.RemoveAll(f => f.Deleted);
                        }
                        filesList.ForEach(d =>
                        {
                            Files.Add(new RestoreFileViewModel(DeviceItemViewModel, IsChecked, false, d, FileSpace, RestoreSourceType.TSMEncrypted));
                        });
                    }
                    else
                    {
                        apiProxyService.GetFileFromWorkstation(FileSpace, FullName, _pointInTime, _workstation, ShowDeleted, int.MaxValue, 1).ForEach(d =>
                        {
                            Files.Add(new RestoreFileViewModel(DeviceItemViewModel, IsChecked, false, d));
                        });
                    }
                }
                IsFilesLoaded = true;
            }
            return Files;
        }

        /// <summary>
        /// Expands and selects a descendant given by a path relative to this folder, one segment
        /// per level. For "a\b\c", the child named "a" gets "b\c" and calls itself again, until the
        /// node "c" is selected and expanded. A segment with no matching child stops the walk
        /// silently.
        /// </summary>
        public override void SelectDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            List<string> dirs = path.Split(new char[]
            {
                System.IO.Path.DirectorySeparatorChar
            }, StringSplitOptions.RemoveEmptyEntries).ToList();
            Action action = () =>
            {
                if (dirs.Count > 0)
                {
                    foreach (var item in Children.OfType<TsmDirectoryItemViewModel>().ToList())
                    {
                        if (item != null && item.Name == dirs[0])
                        {
                            if (dirs.Count == 1)
                            {
                                item.IsSelected = true;
                                item.IsExpanded = true;
                                return;
                            }
                            // Drops the matched name and one separator, so the child receives the
                            // rest of the path.
                            path = path.Remove(0, dirs[0].Length + 1);
                            item.SelectDirectory(path);
                            return;
                        }
                    }
                }
            };
            // Matching needs loaded children: when they are present the walk runs now, otherwise
            // it is stored in OnLoaded before the node is expanded instead of being run against an
            // empty Children list.
            if (IsLoaded)
            {
                IsExpanded = true;
                action();
                return;
            }
            OnLoaded = action;
            IsExpanded = true;
        }

        /// <summary>
        /// Replaces Children with the subfolders returned for this folder, called on a non-UI
        /// thread because it blocks on the server and on the dispatcher.
        /// </summary>
        protected override void LoadChildrenSynch()
        {
            // A fresh id pairs this SetChildsLoading call with the SetChildsLoaded call in
            // finally, so the loading mark is cleared even when the query throws.
            string operationGUID = Guid.NewGuid().ToString();
            try
            {
                SetChildsLoading(operationGUID);
                // The lock is taken through the type name, so only one folder at a time in the
                // tree runs this load.
                lock (DirectoryItemViewModel._locker)
                {
                    using (var apiProxyService = new ApiProxyService())
                    {
                        ClearChildsInDispatcher();
                        apiProxyService.Connect();


                        List<TsmObjectDto> directoryFromWorkstation = apiProxyService.GetDirectoryFromWorkstation(FileSpace, FullName, _pointInTime, _workstation, ShowDeleted);

                        int index = 0;
                        // Children are added 15 per dispatcher call with a 10 ms pause between
                        // batches; 40 folders take three calls of 15, 15 and 10.
                        int packageSize = 15;
                        List<TsmDirectoryItemViewModel> dirList = new List<TsmDirectoryItemViewModel>();

                        directoryFromWorkstation.ForEach(d =>
                        {
                            dirList.Add(new TsmDirectoryItemViewModel(d.Ll, d.FullName, this, FileSpace, _workstation, _pointInTime, IsChecked, d.IsDeleted, ShowDeleted));
                        });
                        List<TsmDirectoryItemViewModel> tempList = new List<TsmDirectoryItemViewModel>();
                        Action addAction = () =>
                        {
                            tempList.ForEach(d =>
                            {
                                Children.Add(d);
                            });
                        };
                        while (index < directoryFromWorkstation.Count)
                        {
                            tempList = dirList.Skip(index).Take(packageSize).ToList();
                            // Invoke waits for the batch to be added, so tempList is not
                            // reassigned by the next pass while the UI thread still reads it.
                            Application.Current.Dispatcher.Invoke(addAction);
                            Thread.Sleep(10);
                            index += packageSize;
                        }
                    }
                    // Set only after every batch is added, so IsLoaded never reports a partial
                    // child list.
                    IsLoaded = true;
                }
            }
            finally
            {
                SetChildsLoaded(operationGUID);
            }
        }

        /// <summary>
        /// Selection work runs on a background task, keeping the UI thread free while the loading
        /// mark is shown.
        /// </summary>
        protected override void OnSelectedChanged(bool isSelected)
        {
            string operationGUID = Guid.NewGuid().ToString();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    SetChildsLoading(operationGUID);
                    base.OnSelectedChanged(isSelected);
                    if (isSelected)
                    {
                        SetSelectedDirectoryChanged();
                        // The device's current path becomes FileSpace, a colon and FullName, for
                        // example "C:\Data\".
                        DeviceItemViewModel.CurrentPath = FileSpace + ":" + FullName;
                    }
                }
                finally
                {
                    SetChildsLoaded(operationGUID);
                }
            });
        }

        /// <summary>
        /// Walks up the parents until a drive or device item is found. The cast throws
        /// InvalidCastException if the top parent is neither kind.
        /// </summary>
        public DeviceItemViewModel DeviceItemViewModel
        {
            get
            {
                var tsmDirectoryItemViewModel = Parent as TsmDirectoryItemViewModel;
                if (tsmDirectoryItemViewModel == null)
                {
                    if (Parent is DriveItemViewModel)
                    {
                        return ((DriveItemViewModel)Parent).DeviceItemViewModel;
                    }
                    return (DeviceItemViewModel)Parent;
                }
                else
                {
                    return tsmDirectoryItemViewModel.DeviceItemViewModel;
                }
            }
        }

        public override bool DirectoryExists
        {
            get
            {
                // Folders of another machine cannot be checked on disk, so only the backup's
                // deleted flag decides.
                if (Environment.MachineName != DeviceItemViewModel.Name)
                {
                    return !IsDeleted;
                }
                // A FileSpace longer than one character is treated as a network host: the root is
                // checked by pinging the host, and other folders by a UNC path such as
                // "\\srv\share\". A one-letter FileSpace is a drive, for example "C:\Data\".
                if (FileSpace.Length > 1)
                {
                    if (FullName.Equals("\\"))
                    {
                        return NetworkPing.IsHostPinging(FileSpace);
                    }
                    return DirectoryHelper.DirectoryExists(string.Format("\\\\{0}{1}", FileSpace, FullName), true);
                }
                else
                {
                    return DirectoryHelper.DirectoryExists(string.Format("{0}:{1}", FileSpace, FullName), true);
                }
            }
        }

        public string FileSpace { get; private set; }

        /// <summary>
        /// Appends a trailing backslash to everything except the root: "\Data" is returned as
        /// "\Data\", while "\" stays as it is.
        /// </summary>
        public override string FullName
        {
            get
            {
                if (_fullName != "\\")
                {
                    return _fullName + "\\";
                }
                return _fullName;
            }
            set
            {
                _fullName = value;
            }
        }

        /// <summary>
        /// Turns the Windows path into a forward-slash path with no trailing slash: FileSpace "C"
        /// with FullName "\Data\" gives "C:/Data", and the root gives "C:".
        /// </summary>
        public override string UrlPath
        {
            get
            {
                var text = FileSpace + ":" + FullName.Replace("\\", "/");
                if (text.EndsWith("/"))
                {
                    text = text.Remove(text.Length - 1);
                }
                return text;
            }
        }

        public override string OriginalDevice
        {
            get
            {
                return DeviceItemViewModel.Device.Name;
            }
        }

        /// <summary>
        /// The workstation passed into server queries and handed to every child folder.
        /// </summary>
        protected Workstation _workstation;
    }
}
