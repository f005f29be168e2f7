/*
 * Event data that carries the earliest date a restore can go back to after a device's data is
 * loaded.
 */
using System;

namespace Tallatix.Kodo.Core.Mvvm.Restore.Events
{
    public class DeviceDataLoadedEventArgs : EventArgs
    {
        public DeviceDataLoadedEventArgs(DateTime minRestoreDate)
        {
            MinRestoreDate = minRestoreDate;
        }
        public DateTime MinRestoreDate { get; private set; }
    }
}
