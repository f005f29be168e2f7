/*
 * Represents one backed-up device as a root node of the restore tree. It takes its name,
 * encryption flag and workstation from the constructor arguments. Children are filled on demand by
 * LoadChildrenSynch. A device that has a workstation and has UseKodoAPI false gets one
 * DriveItemViewModel per file space. Any other device gets MobileDirectoryViewModel entries listed
 * from "/" at PointInTime. ExpandToSelectedDirectory loads children first if needed, matches the
 * first path segment against them and passes the rest of the path to that child's SelectDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Serilog;
using System.Windows;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class DeviceItemViewModel : RootItemViewModel
    {
        private bool _isCurrentMachine;

        public DeviceItemViewModel(DeviceListRecordForDevice device, Workstation workstation, string path,
            DateTime pointInTime, TreeViewItemType treeViewItemType, bool showDeleted, bool useKodoAPI)
            : base(true, treeViewItemType)
        {
            Device = device;
            Name = device.Name;
            Workstation = workstation;
            // A device without a workstation is treated as external.
            if (Workstation != null)
            {
                IsExternalDevice = Workstation.IsExternalDevice;
            }
            else
            {
                IsExternalDevice = true;
            }
            PointInTime = pointInTime;
            CurrentPath = path;
            ShowDeleted = showDeleted;
            UseKodoAPI = useKodoAPI;
            // Compares the device name with the local machine name using ordinal, case-sensitive
            // string equality, so "PC1" and "pc1" do not match.
            IsCurrentMachine = Name == Environment.MachineName;
        }

        public DeviceListRecordForDevice Device { get; private set; }

        public string DeviceGuid
        {
            get { return Device.Guid; }
        }

        public string EncryptionPassword { get; set; }

        public bool IsCurrentMachine
        {
            get { return _isCurrentMachine; }
            set
            {
                _isCurrentMachine = value;
                RaisePropertyChanged("IsCurrentMachine");
            }
        }

        public override bool IsEncrypted
        {
            get { return Device != null && Device.Encrypted; }
        }

        public override bool IsOriginalLocationEnable
        {
            // Restoring to the original location is offered only when a workstation is known.
            get { return Workstation != null; }
        }

        public bool UseKodoAPI { get; private set; }

        public Workstation Workstation { get; set; }

        public override void ExpandToSelectedDirectory(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                // Children must exist before the path can be matched against them.
                if (!IsLoaded)
                {
                    LoadChildrenSynch();
                }
                // Reduces a drive root to its letter. For example, "C:\Users\a" has root "C:\",
                // which becomes "C" and matches a drive child named "C".
                var root = Path.GetPathRoot(path).Replace(":", "").Replace("\\", "");
                foreach (var drive in Children.OfType<DriveItemViewModel>().ToList())
                {
                    if (drive != null && drive.Name == root)
                    {
                        // The path is exactly the drive root, so the drive itself is selected and
                        // expanded instead of a subfolder.
                        if (path == drive.Name + @":\")
                        {
                            drive.IsSelected = true;
                            drive.IsExpanded = true;
                            break;
                        }
                        // Removes the letter, colon and backslash. "C:\Users\a" minus 3 characters
                        // leaves "Users\a" for the drive to resolve.
                        var subpath = path.Remove(0, root.Length + 2);
                        drive.SelectDirectory(subpath);
                        break;
                    }
                }

                // This loop runs even after a drive matched. LoadChildrenSynch adds only one kind
                // of child, so only one of the two loops finds a match.
                var mobileRoot = Path.GetPathRoot(path).Replace("\\", "");

                // A relative path such as "Photos\Trip" has an empty root, so its first segment
                // "Photos" is used as the root instead.
                if (string.IsNullOrEmpty(mobileRoot))
                {
                    var segments = path.Split(new[] {"\\"}, StringSplitOptions.RemoveEmptyEntries);
                    if (segments != null && segments.Length != 0)
                    {
                        mobileRoot = segments[0];
                    }
                }
                foreach (
                    var mobileDir in Children.OfType<MobileDirectoryViewModel>().ToList())
                {
                    if (mobileDir != null && mobileDir.Name == mobileRoot)
                    {
                        // TrimEnd lets "Photos\" also count as the root itself.
                        if (path.TrimEnd('\\') == mobileRoot)
                        {
                            mobileDir.IsSelected = true;
                            mobileDir.IsExpanded = true;
                            break;
                        }
                        // Removes the root and one separator, so "Photos\Trip" leaves "Trip" for
                        // the child directory to resolve.
                        var subpath = path.Remove(0, mobileRoot.Length + 1);
                        mobileDir.SelectDirectory(subpath);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the path and not rethrown.
                Log.Error(ex, "ExpandToSelectedDirectory error: {path}", path);
            }
        }

        /// <summary>
        ///     Synchronicznie, z UI
        /// </summary>
        /// <exception cref="Exception">Any exception during listing children.</exception>
        protected override void LoadChildrenSynch()
        {
            // The proxy is connected before use and disposed when loading ends, including when an
            // exception is thrown.
            using (var apiProxyService = new ApiProxyService())
            {
                apiProxyService.Connect();
                if (Workstation != null && !UseKodoAPI)
                {
                    var driveNames = apiProxyService.GetFileSpacesForWorkstation(Workstation);

                    
			// The listing runs first, outside the dispatcher. Children is then replaced through
			// Dispatcher.Invoke, which waits for the UI thread to finish.
			Application.Current.Dispatcher.Invoke(() =>
			{
                    Children.Clear();
                    driveNames.ForEach(
                        t => Children.Add(new DriveItemViewModel(t, Workstation, this, PointInTime, ShowDeleted)));
			});
                }
                else
                {
                    // Lists the device's root "/" as it was at PointInTime.
                    var result = apiProxyService.ListMobileDir(DeviceGuid, @"/", PointInTime, false);

			Application.Current.Dispatcher.Invoke(() =>
			{
                    Children.Clear();
                    foreach (var rec in result)
                    {
                        // Each child's path is the record's directory joined directly with its
                        // display name, with no separator added.
                        Children.Add(new MobileDirectoryViewModel(rec.DisplayName, rec.Directory + rec.DisplayName, this,
                            this, PointInTime, false, rec.Deleted, ShowDeleted));
                    }
			});
                }

                // Set only after the synchronous Invoke returns. If an exception occurs earlier,
                // IsLoaded stays false, so a later expand loads again.
                IsLoaded = true;
            }
        }
    }
}
