/*
 * Event data that reports a file name and whether its checkbox is now checked or cleared.
 */
using System;

namespace Tallatix.Kodo.Core.Mvvm.Restore.Events
{
    public class FileSelectedEventArgs : EventArgs
    {
        public FileSelectedEventArgs(string fileName, bool isChecked)
        {
            FileName = fileName;
            IsChecked = isChecked;
        }
        public bool IsChecked { get; private set; }
        public string FileName { get; private set; }
    }
}
