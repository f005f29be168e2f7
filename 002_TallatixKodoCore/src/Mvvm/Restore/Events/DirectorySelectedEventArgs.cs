/*
 * Event data that carries the folder node chosen in the restore tree; the setter lets a handler
 * swap the node.
 */
using System;

namespace Tallatix.Kodo.Core.Mvvm.Restore.Events
{
    public class DirectorySelectedEventArgs : EventArgs
    {
        public DirectorySelectedEventArgs(TsmDirectoryItemViewModel tsmDirectoryItemViewModel)
        {
            TsmDirectoryItemViewModel = tsmDirectoryItemViewModel;
        }
        public TsmDirectoryItemViewModel TsmDirectoryItemViewModel { get; set; }
    }
}
