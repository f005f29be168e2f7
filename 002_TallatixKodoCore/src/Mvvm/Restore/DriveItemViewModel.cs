/*
 * Represents one drive of a backed-up workstation in the restore tree, reading its folders and
 * files from the backup service through ApiProxyService as of the point in time given at
 * construction. LoadChildrenSynch lists the drive's root folders and adds them to Children on the
 * UI dispatcher in batches, while GetFilesInDirectory fills Files from an encrypted-device listing
 * or a workstation query, depending on the parent device. GetCheckedFiles gathers what the user
 * ticked, fetching the whole drive in one call when it is ticked but was never expanded. Selection
 * changes run on a background task, bracketed by SetChildsLoading and SetChildsLoaded under a
 * fresh operation id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class DriveItemViewModel : DirectoryItemViewModel
    {

        private bool _isExternalDevice;
        private Workstation _workstation;

        public DriveItemViewModel(string name, Workstation workstation, TreeViewItemViewModel parent, DateTime pointInTime, bool showDeleted)
            : base(true, TreeViewItemType.Drive)
        {
            IsFilesLoaded = false;
            Name = name;
            Parent = parent;

            // Without a workstation the drive is treated as an external device.
            if (workstation != null)
                _isExternalDevice = workstation.IsExternalDevice;
            else
                _isExternalDevice = true;

            _pointInTime = pointInTime;
            _workstation = workstation;
            this.ShowDeleted = showDeleted;
        }
        public DeviceItemViewModel DeviceItemViewModel
        {
            // Assumes the parent passed to the constructor is a DeviceItemViewModel; any other
            // parent makes this cast throw.
            get { return (DeviceItemViewModel)this.Parent; }
        }

        public override List<RestoreFileViewModel> GetCheckedFiles()
        {
            List<RestoreFileViewModel> result = new List<RestoreFileViewModel>();
            // True when the whole drive is ticked but its folders were never loaded, so its
            // contents must come straight from the service.
            bool fetched = IsChecked && !this.IsLoaded;

            if (fetched)
            {
                using (ApiProxyService client = new ApiProxyService())
                {
                    client.Connect();

                    if (!DeviceItemViewModel.Device.Encrypted)
                    {
                        // Uses the "*" pattern with a page size of Int32.MaxValue and page 1 so
                        // every file arrives in a single page; the fifth argument is
                        // showDeletedFile, so deleted files are included here.
                        foreach (TsmObjectDto e in client.GetFileFromWorkstation(Name, "*", _pointInTime, _workstation, true, Int32.MaxValue, 1))
                        {
                            result.Add(new RestoreFileViewModel(this.DeviceItemViewModel, IsChecked, false, e));
                        }
                    }
                    else if (DeviceItemViewModel.Device.Encrypted)
                    {
                        // Encrypted devices are listed by device GUID and a drive path such as
                        // "C:/" for drive "C".
                        List<Element> elements = client.GetFilesList(DeviceItemViewModel.DeviceGuid, Name + ":/", _pointInTime, false);
                        foreach (Element element in elements)
                        {
                            result.Add(new RestoreFileViewModel(this.DeviceItemViewModel, IsChecked, false, element, Name, RestoreSourceType.TSMEncrypted));
                        }
                        // Loads the child folders synchronously so that the loop over Children
                        // below can collect their checked files as well.
                        LoadChildrenSynch();
                    }
                }
            }

            // Files fetched in the block above are not loaded or added again from Files; only
            // their ticked versions are.
            if (IsChecked && !IsFilesLoaded && !fetched)
                GetFilesInDirectory();

            if (IsFilesLoaded)
            {
                foreach (RestoreFileViewModel file in Files)
                {
                    if (file.IsChecked && !fetched)
                        result.Add(file);

                    // Ticked versions are added independently of the file's own tick, so a ticked
                    // file and a ticked version of it both end up in the result.
                    if (file.FileVersions != null)
                    {
                        foreach (RestoreFileViewModel fileVersion in file.FileVersions)
                        {
                            if (fileVersion.IsChecked)
                                result.Add(fileVersion);
                        }
                    }
                }
            }

            // Only TsmDirectoryItemViewModel children are visited; children of other types
            // contribute nothing.
            foreach (TsmDirectoryItemViewModel child in Children.OfType<TsmDirectoryItemViewModel>())
            {
                result.AddRange(child.GetCheckedFiles());
            }

            return result;
        }

        /// <summary>
        /// The drive never adds itself, even when ticked; the result is built only from what each
        /// directory child reports.
        /// </summary>
        public override List<DirectoryItemViewModel> GetCheckedTopDirectories()
        {
            List<DirectoryItemViewModel> result = new List<DirectoryItemViewModel>();

            foreach (ITreeViewItemViewModel child in this.Children)
            {
                DirectoryItemViewModel dir = child as DirectoryItemViewModel;

                if (dir == null)
                    continue;

                result.AddRange(dir.GetCheckedTopDirectories());
            }

            return result;
        }

        public override ObservableCollection<RestoreFileViewModel> GetFilesInDirectory()
        {
            // Files is replaced on every call, so each call reads the listing from the service
            // again and sets IsFilesLoaded at the end.
            Files = new ObservableCollection<RestoreFileViewModel>();
            using (ApiProxyService client = new ApiProxyService())
            {
                client.Connect();

                if (this.DeviceItemViewModel.Device.Encrypted)
                {
                    var elements = client.GetFilesList(DeviceItemViewModel.DeviceGuid, (Name + ":/"), _pointInTime, false);
                    // In the encrypted case deleted entries are filtered here on the client,
                    // whereas the workstation query below receives ShowDeleted as a parameter.
                    if (!ShowDeleted)
                        elements.RemoveAll(f => f.Deleted);

                    elements.ForEach(d => Files.Add(new RestoreFileViewModel(this.DeviceItemViewModel, IsChecked, false, d, Name, RestoreSourceType.TSMEncrypted)));
                }
                else
                    client
                        .GetFileFromWorkstation(
                            fileSpace: Name,
                            hl: "\\",
                            pointInTime: _pointInTime,
                            workstation: _workstation,
                            showDeletedFile: ShowDeleted,
                            pageSize: Int32.MaxValue,
                            pageNumber: 1
                            )
                        .ForEach(d => Files.Add(new RestoreFileViewModel(this.DeviceItemViewModel, IsChecked, false, d)));
            }

            IsFilesLoaded = true;
            return Files;
        }

        public override void SelectDirectory(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            // A path such as "Users\Public\Docs" splits into ["Users", "Public", "Docs"].
            List<string> dirs = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Finds the child named like the first part; with one part left it selects and expands
            // that child, otherwise it cuts that part and its separator ("Users\" is 6 characters,
            // leaving "Public\Docs") and hands the rest to the child. The first match ends the
            // search, and no match selects nothing.
            Action act = () =>
            {
                foreach (var item in Children.OfType<TreeViewItemViewModel>().ToList())
                {
                    TsmDirectoryItemViewModel child = item as TsmDirectoryItemViewModel;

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

            // With children already loaded the action runs at once; otherwise it is stored in
            // OnLoaded before IsExpanded is set, so it is in place if expanding starts the load.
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

        protected override void LoadChildrenSynch()
        {
            string operationGUID = Guid.NewGuid().ToString();
            try
            {
                this.SetChildsLoading(operationGUID);
                // _locker keeps two loads of the same drive from interleaving their clear and add
                // steps.
                lock (_locker)
                {
                    using (ApiProxyService client = new ApiProxyService())
                    {
                        this.ClearChildsInDispatcher();

                        client.Connect();
                        var dirs = client
                            .GetDirectoryFromWorkstation(
                                fileSpace: Name,
                                hl: "\\",
                                pointInTime: _pointInTime,
                                workstation: _workstation,
                                showDeletedFile: ShowDeleted
                            );

                        int skip = 0;
                        int take = 15;
                        List<TsmDirectoryItemViewModel> dirList = new List<TsmDirectoryItemViewModel>();
                        // View models are built off the UI thread; each child inherits the drive's
                        // tick state and ShowDeleted and carries its own deleted flag.
                        dirs.ForEach(d => dirList.Add(new TsmDirectoryItemViewModel(d.Ll, d.FullName, this, Name, _workstation, _pointInTime, IsChecked, d.IsDeleted, ShowDeleted)));

                        List<TsmDirectoryItemViewModel> tempList = new List<TsmDirectoryItemViewModel>();
                        // The lambda captures the tempList variable, not a list instance, so
                        // reassigning tempList before each synchronous Invoke makes it add that
                        // batch.
                        Action action = () =>
                        {
                            tempList.ForEach(d => Children.Add(d));
                        };

                        // Adds children in batches of 15 with a 10 ms pause between them; 40
                        // folders are added as 15, 15 and 10 at skip 0, 15 and 30.
                        while (skip < dirs.Count)
                        {
                            tempList = dirList.Skip(skip).Take(take).ToList();
                            Application.Current.Dispatcher.Invoke(action);
                            Thread.Sleep(10);
                            skip += take;
                        }
                    }
                    // IsLoaded is set only after every batch is added, and the finally block
                    // clears the loading state even if the service call throws.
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
            // The base handling and the selection update run on a background task so the UI thread
            // is not blocked while they work.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this.SetChildsLoading(operationGUID);
                    base.OnSelectedChanged(isSelected);
                    if (isSelected)
                    {
                        this.SetSelectedDirectoryChanged();
                        // A drive named "C" sets the device's current path to "C:\".
                        this.DeviceItemViewModel.CurrentPath = Name + ":\\";
                    }
                        
                }
                finally
                {
                    this.SetChildsLoaded(operationGUID);
                }

            });

        }

        /// <summary>
        /// A drive is always reported as existing, has no URL path or original device, and uses its
        /// Name as FullName.
        /// </summary>
        public override bool DirectoryExists
        {
            get { return true; }
        }

        public override string FullName
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }
        public override string UrlPath
        {
            get { return null; }
        }

        public override string OriginalDevice
        {
            get { return null; }
        }
    }
}
