/*
 * Tracks restore progress as counts of files and bytes, both planned and completed, and raises a
 * change notification for each one. The constructor starts the completed counters at zero.
 * SkipFiles lowers the planned totals: for example, 10 files and 500 bytes planned, minus 2
 * skipped files of 120 bytes, leaves 8 files and 380 bytes.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class RestoreDataViewModel : ViewModel
    {
        private long _bytesRestored;
        private long _bytesToRestore;
        private int _numberFilesRestored;
        private int _numberFilesToRestore;

        public RestoreDataViewModel(int numberFilesToRestore, long bytesToRestore)
        {
            BytesRestored = 0;
            NumberFilesRestored = 0;
            BytesToRestore = bytesToRestore;
            NumberFilesToRestore = numberFilesToRestore;
        }

        public long BytesRestored
        {
            get { return _bytesRestored; }
            set
            {
                _bytesRestored = value;
                RaisePropertyChanged("BytesRestored");
            }
        }

        public long BytesToRestore
        {
            get { return _bytesToRestore; }
            set
            {
                _bytesToRestore = value;
                RaisePropertyChanged("BytesToRestore");
            }
        }

        public int NumberFilesRestored
        {
            get { return _numberFilesRestored; }
            set
            {
                _numberFilesRestored = value;
                RaisePropertyChanged("NumberFilesRestored");
            }
        }

        public int NumberFilesToRestore
        {
            get { return _numberFilesToRestore; }
            set
            {
                _numberFilesToRestore = value;
                RaisePropertyChanged("NumberFilesToRestore");
            }
        }

        /// <summary>
        /// Subtracts through the property setters, so each total raises its own notification.
        /// </summary>
        public void SkipFiles(int numberOfExistingFiles, long sizeOfExistingFiles)
        {
            NumberFilesToRestore -= numberOfExistingFiles;
            BytesToRestore -= sizeOfExistingFiles;
        }
    }
}
