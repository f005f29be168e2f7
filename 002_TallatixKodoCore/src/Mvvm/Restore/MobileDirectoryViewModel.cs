/*
 * Represents a folder of a backed-up mobile device in the restore tree, listing its subfolders and
 * files with ListMobileDir using the device GUID, the folder's forward-slash FullName and a point
 * in time. LoadChildrenSynch fills both Children and Files in one pass, so selecting a folder or
 * asking for its files starts the same load. Each folder also keeps a backslash TreePath built
 * from its ancestors' names, which becomes the device's CurrentPath when the folder is selected.
 * GetCheckedFiles and GetCheckedTopDirectories walk the subtree to collect what the user ticked,
 * and a ticked folder that was never loaded is fetched in one call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class MobileDirectoryViewModel : DirectoryItemViewModel
    {
        private DeviceItemViewModel _deviceItemViewModel;

        public MobileDirectoryViewModel(string name, string fullName, TreeViewItemViewModel parent, DeviceItemViewModel deviceItemViewModel, DateTime pointInTime, bool isChecked, bool isDeleted, bool showDeleted)
            : base(true, TreeViewItemType.Folder)
        {
            Name = name;
            Parent = parent;
            FullName = fullName;
            _pointInTime = pointInTime;
            _deviceItemViewModel = deviceItemViewModel;
            IsChecked = isChecked;
            IsDeleted = isDeleted;

            // Files starts empty so GetCheckedFiles can walk it before the folder has loaded.
            Files = new ObservableCollection<RestoreFileViewModel>();

            // Needs Parent to be set already, since the path is built from the parent's TreePath.
            this.SetTreePath();
            this.ShowDeleted = showDeleted;
        }

        /// <summary>
        /// A folder exists for restore purposes only while it is not marked deleted.
        /// </summary>
        public override bool DirectoryExists
        {
            get { return !IsDeleted; }
        }
        public string FullDiskName
        {
            get
            {
                // "/DCIM/Camera" becomes "\DCIM\Camera"; WindowsFullName then drops one leading
                // backslash to give "DCIM\Camera".
                return FullName.Replace("/", "\\");
            }
        }
        public override string FullName
        {
            get
            {
                return _fullName;
            }
            set
            {
                _fullName = value;
            }
        }
        public string TreePath { get; protected set; }
        public override string UrlPath
        {
            get { return null; }
        }
        public string WindowsFullName
        {
            get
            {
                string dir = this.FullDiskName;
                if (dir.StartsWith("\\")) dir = dir.Remove(0, 1);

                return dir;
            }
        }

        public override string OriginalDevice
        {
            get
            {
                return _deviceItemViewModel.Name;
            }
        }

        public override List<RestoreFileViewModel> GetCheckedFiles()
        {

            List<Element> fileElements;
            List<RestoreFileViewModel> allFiles = new List<RestoreFileViewModel>();

            // A ticked folder that never loaded has its files read straight from the service,
            // keeping only FILE elements; this call passes true as its last argument, where
            // LoadChildrenSynch passes false.
            if (IsChecked && !IsLoaded)
            {
                using (ApiProxyService client = new ApiProxyService())
                {
                    client.Connect();
                    var elements = client.ListMobileDir(_deviceItemViewModel.DeviceGuid, FullName, _pointInTime, true);
                    fileElements = elements.Where(d => d.Rel == ElementType.FILE).ToList();
                    // The view models are created on the dispatcher thread, even though allFiles
                    // is a local list.
                    Application.Current.Dispatcher.Invoke(
                        () =>
                        {
                            foreach (var e in fileElements)
                            {
                                RestoreSourceType source;
                                if (_deviceItemViewModel != null &&
                                     _deviceItemViewModel.Device != null &&
                                     _deviceItemViewModel.Device.Encrypted)
                                {
                                    source = RestoreSourceType.MobileDeviceEncrypted;
                                }
                                else
                                {
                                    source = RestoreSourceType.MobileDevice;
                                }

                                allFiles.Add(new RestoreFileViewModel(_deviceItemViewModel, IsChecked, false, e, e.GetFilespace(), source));
                            }
                        }
                        );
                }
            }

            // For a folder that never loaded, Files is still the empty collection from the
            // constructor, so its files come only from the fetch above.
            foreach (RestoreFileViewModel file in Files)
            {
                if (file.IsChecked)
                {
                    allFiles.Add(file);
                }
                else if (file.FileVersions != null)
                {
                    RestoreFileViewModel lastVersion = file.GetLastVersion();
                    if (lastVersion != null)
                        allFiles.Add(lastVersion);
                }
            }

            // Only MobileDirectoryViewModel children are visited, and an unloaded folder has none,
            // so recursion reaches only loaded subfolders.
            foreach (MobileDirectoryViewModel child in Children.OfType<MobileDirectoryViewModel>())
            {
                allFiles.AddRange(child.GetCheckedFiles());
            }

            return allFiles;
        }

        public override List<DirectoryItemViewModel> GetCheckedTopDirectories()
        {
            List<DirectoryItemViewModel> result = new List<DirectoryItemViewModel>();

            // A ticked folder stands for its whole subtree; with A ticked and its child B ticked,
            // only A is returned.
            if (IsChecked)
            {
                result.Add(this);
            }
            else
            {
                foreach (ITreeViewItemViewModel child in this.Children)
                {
                    DirectoryItemViewModel dir = child as DirectoryItemViewModel;

                    if (dir == null)
                        continue;

                    result.AddRange(dir.GetCheckedTopDirectories());
                }
            }

            return result;
        }

        public override ObservableCollection<RestoreFileViewModel> GetFilesInDirectory()
        {
            // Monitor locks are re-entrant, so LoadChildrenSynch taking _locker again on this
            // thread does not block.
            lock (_locker)
            {
                if (!IsFilesLoaded)
                {
                    LoadChildrenSynch();
                }
            }

            return Files;
        }

        public override void SelectDirectory(string path)
        {
            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    return;
                }

                var dirs = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (dirs == null || dirs.Count == 0)
                {
                    return;
                }

                // Walks one level per call: for "DCIM\Camera" it finds child "DCIM", cuts "DCIM\"
                // (5 characters) and passes "Camera" to that child, which then selects and expands
                // its own "Camera". The first match ends the search, and no match selects nothing.
                Action act = () =>
                {
                    var items = Children.OfType<MobileDirectoryViewModel>().ToList();
                    foreach (var item in items)
                    {
                        MobileDirectoryViewModel child = item;

                        if (child != null && child.Name == dirs[0])
                        {
                            if (dirs.Count == 1)
                            {
                                child.IsSelected = true;
                                child.IsExpanded = true;
                                return;
                            }
                            else
                            {
                                path = path.Remove(0, dirs[0].Length + 1);

                                child.SelectDirectory(path);
                                return;
                            }
                        }
                    }
                };

                // With children loaded the action runs at once; otherwise it is stored in OnLoaded
                // before IsExpanded is set, so it is in place if expanding starts the load.
                if (IsLoaded)
                {
                    this.IsExpanded = true;
                    act.Invoke();
                }
                else
                {
                    OnLoaded = act;
                    this.IsExpanded = true;
                }

            }
            catch (Exception e)
            {
                // Errors while locating the folder are logged with the requested path rather than
                // thrown.
                Serilog.Log.Error(e, "SelectDirectory error: {path}", path);
            }
        }

        public void SetTreePath()
        {
            try
            {
                // A top folder's TreePath is its own Name; a child named "Camera" under "DCIM"
                // gets "DCIM\Camera".
                if (this.Parent is MobileDirectoryViewModel)
                {
                    MobileDirectoryViewModel parent = (MobileDirectoryViewModel)this.Parent;

                    TreePath = parent.TreePath + "\\" + Name;
                }
                else
                {
                    TreePath = Name;
                }
            }
            catch
            {

            }
        }

        protected override void LoadChildrenSynch()
        {
            List<Element> dirElements;
            List<Element> fileElements;

            string operationGUID = Guid.NewGuid().ToString();
            try
            {
                this.SetChildsLoading(operationGUID);
                lock (_locker)
                {
                    using (ApiProxyService client = new ApiProxyService())
                    {
                        client.Connect();

                        // Old children are cleared before the new listing is read, so a reload
                        // never shows stale and fresh entries together.
                        this.ClearChildsInDispatcher();

                        var elements = client.ListMobileDir(_deviceItemViewModel.DeviceGuid, FullName, _pointInTime, false);
                        // Deleted entries are dropped here unless ShowDeleted is set; kept ones
                        // reach child folders and files with their deleted flag.
                        if (!ShowDeleted)
                            elements.RemoveAll(f => f.Deleted);

                        dirElements = elements.Where(d => d.Rel == ElementType.DIRECTORY).ToList();
                        fileElements = elements.Where(d => d.Rel == ElementType.FILE).ToList();

                        // Tree and Files changes happen on the UI dispatcher, which the views bind
                        // to, while the service call stays on the calling thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var d in dirElements)
                            {
                                // A child's FullName is this folder's FullName plus "/" and its
                                // name, such as "/DCIM" giving "/DCIM/Camera"; each child inherits
                                // this folder's tick state and ShowDeleted.
                                Children.Add(new MobileDirectoryViewModel(d.DisplayName, this.FullName + "/" + d.DisplayName, this, _deviceItemViewModel, _pointInTime, this.IsChecked, d.Deleted, ShowDeleted));
                            }
                        });
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Files is replaced rather than cleared, and IsFilesLoaded is set in
                            // the same dispatcher call once it is filled.
                            Files = new ObservableCollection<RestoreFileViewModel>();

                            foreach (var e in fileElements)
                            {
                                RestoreSourceType source;
                                if (_deviceItemViewModel != null &&
                                         _deviceItemViewModel.Device != null &&
                                         _deviceItemViewModel.Device.Encrypted)
                                {
                                    source = RestoreSourceType.MobileDeviceEncrypted;
                                }
                                else
                                {
                                    source = RestoreSourceType.MobileDevice;
                                }

                                Files.Add(new RestoreFileViewModel(_deviceItemViewModel, this.IsChecked, false, e, e.GetFilespace(), source));
                            }

                            IsFilesLoaded = true;
                        }
                        );

                    }
                    // IsLoaded is set only after both dispatcher steps finish, and the finally
                    // block clears the loading state even when the service call throws.
                    IsLoaded = true;
                }
            }
            finally
            {
                this.SetChildsLoaded(operationGUID);
            }
        }

        protected override void OnSelectedChanged(bool isSelected)
        {
            string operationGUID = Guid.NewGuid().ToString();
            // Runs on a background task so the load does not block the UI thread; deselection only
            // toggles the loading state.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    this.SetChildsLoading(operationGUID);


                    if (isSelected)
                    {
                        // The IsFilesLoaded check is made under _locker so a concurrent
                        // GetFilesInDirectory call does not load the same folder twice.
                        lock (_locker)
                        {
                            if (!IsFilesLoaded)
                            {
                                LoadChildrenSynch();
                            }
                        }

                        this.SetSelectedDirectoryChanged();
                        // The device's current path becomes this folder's backslash TreePath, such
                        // as "DCIM\Camera".
                        _deviceItemViewModel.CurrentPath = this.TreePath;
                    }
                }
                finally
                {
                    this.SetChildsLoaded(operationGUID);
                }

            });
        }
    }
}
