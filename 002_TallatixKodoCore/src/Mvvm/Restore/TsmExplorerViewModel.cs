/*
 * Root of the restore browser tree. OnInitView fetches all devices and workstations through
 * ApiProxyService and, for the restore view only, queues one DeviceItemViewModel per non-archived
 * device into Children, with the current machine first. The other public methods either store a
 * new point in time or deleted-items setting and pass it, with PageSize, to each RootItemViewModel
 * child through RefreshView, or ask each child to rebuild through UpdateTreeView. Children is
 * changed through the application dispatcher.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Enums;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class TsmExplorerViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Only RestoreViewType adds devices; any other view type leaves the tree empty.
        /// </summary>
        private readonly ViewType _currentViewType;
        /// <summary>
        /// Path that each non-external workstation device is expanded toward once devices are
        /// created.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Kept so the refresh methods can pass the current settings again when only another value
        /// changed.
        /// </summary>
        private DateTime _pointInTime;
        private bool _showDeleted;

        public TsmExplorerViewModel(string path, DateTime pointInTime, bool showDeleted, bool useKodoAPI, ViewType currentViewType)
        {
            _pointInTime = pointInTime;
            _path = path;
            _showDeleted = showDeleted;
            UseKodoAPI = useKodoAPI;
            _currentViewType = currentViewType;
        }

        /// <summary>
        /// Children are cleared one by one first; the collection itself is emptied on the UI
        /// thread, and Invoke waits until that is done.
        /// </summary>
        public void ClearAll()
        {
            foreach (var treeViewItemViewModel in Children.OfType<RootItemViewModel>())
            {
                treeViewItemViewModel.ClearAll();
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                Children.Clear();
            });
        }

        public void PointInTimeHasChanged(DateTime pointInTime)
        {
            _pointInTime = pointInTime;
            Children.OfType<RootItemViewModel>().ToList().ForEach(d =>
            {
                d.RefreshView(pointInTime, _showDeleted, PageSize);
            });
        }

        public void PageSizeHasChanged()
        {
            Children.OfType<RootItemViewModel>().ToList().ForEach(d =>
            {
                d.RefreshView(_pointInTime, _showDeleted, PageSize);
            });

        }

        /// <summary>
        /// Triggers the same refresh as PageSizeHasChanged; the page number itself is not passed to
        /// RefreshView.
        /// </summary>
        public void PageNumberHasChanged()
        {
            Children.OfType<RootItemViewModel>().ToList().ForEach(d =>
            {
                d.RefreshView(_pointInTime, _showDeleted, PageSize);
            });
        }

        public void RefreshView()
        {
            Children.OfType<RootItemViewModel>().ToList().ForEach(d =>
            {
                // Each root child rebuilds from its own state, and no point in time or
                // deleted-items setting is passed.
                d.UpdateTreeView(null);
            });
        }

        public void ShowDeletedChanged(bool showDeleted)
        {
            _showDeleted = showDeleted;
            Children.OfType<RootItemViewModel>().ToList().ForEach(d =>
            {
                d.RefreshView(_pointInTime, showDeleted, PageSize);
            });
        }

        protected override void OnInitView()
        {
            try
            {
                List<DeviceListRecordForDevice> kodoDeviceList;

                using (var apiProxyService = new ApiProxyService())
                {
                    apiProxyService.Connect();

                    kodoDeviceList = apiProxyService.GetAllDevice();
                    // Drops archived devices and orders the rest by OS, then by name within each
                    // OS.
                    kodoDeviceList = kodoDeviceList?
                                     .Where(x => x.Status != DeviceStatus.ARCHIVED)
                                     .OrderBy(s => s.DeviceOS)
                                     .ThenBy(s => s.Name).ToList();

                    var workstations = apiProxyService.GetWorkstations();

                    // For other view types the method ends here without adding devices, after both
                    // queries have already run.
                    if (_currentViewType != ViewType.RestoreViewType)
                    {
                        return;
                    }
                    // Runs after sorting, so only the local machine moves and the others keep
                    // their sorted order.
                    TrySetDeviceInFirstPosition(kodoDeviceList, Environment.MachineName);

                    foreach (DeviceListRecordForDevice device in kodoDeviceList)
                    {
                        Workstation workstation = null;
                        if (workstations != null)
                        {
                            workstation = workstations.SingleOrDefault(d => d.WorkstationGuid == device.Guid);
                        }
                        TreeViewItemType itemType;
                        // A device counts as a PC only when a workstation with the same GUID
                        // exists; otherwise browser devices are told apart from all the rest,
                        // which are shown as mobile.
                        if (workstation != null)
                        {
                            itemType = TreeViewItemType.MyPc;
                        }
                        else if (device.DeviceOS == DeviceOS.BROWSER)
                        {
                            itemType = TreeViewItemType.Browser;
                        }
                        else
                        {
                            itemType = TreeViewItemType.Mobile;
                        }

                        var deviceItemViewModel = new DeviceItemViewModel(device, workstation, "", _pointInTime, itemType, _showDeleted, UseKodoAPI);
                        // External workstations stay collapsed; the others are expanded and, when
                        // a path was given, walked down to it.
                        if (workstation != null && !workstation.IsExternalDevice)
                        {
                            deviceItemViewModel.IsExpanded = true;
                            deviceItemViewModel.CurrentPath = _path;
                            if (!string.IsNullOrEmpty(deviceItemViewModel.CurrentPath))
                            {
                                deviceItemViewModel.ExpandToSelectedDirectory(deviceItemViewModel.CurrentPath);
                            }
                        }

                        // BeginInvoke queues each add without waiting, so devices appear on the UI
                        // thread after the loop has moved on, in the order queued.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => Children.Add(deviceItemViewModel)));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and not rethrown; devices queued before it stay in the
                // tree.
                Log.Error(e, nameof(TsmExplorerViewModel) + " InitView");
            }
        }

        /// <summary>
        /// Moves the first device whose name equals the machine name to index 0, changing the list
        /// in place: [A, ME, B] becomes [ME, A, B]. A null list, a blank name or no match leaves
        /// the list unchanged.
        /// </summary>
        private void TrySetDeviceInFirstPosition(List<DeviceListRecordForDevice> kodoDeviceList, string machineName)
        {
            if (kodoDeviceList != null && !string.IsNullOrWhiteSpace(machineName))
            {
                var device = kodoDeviceList.FirstOrDefault(c => c.Name == machineName);

                if (device != null)
                {
                    kodoDeviceList.Remove(device);
                    kodoDeviceList.Insert(0, device);
                }
            }
        }

        /// <summary>
        /// Passed unchanged to every DeviceItemViewModel created in OnInitView.
        /// </summary>
        protected bool UseKodoAPI { get; set; }
    }
}
