/*
 * Drives a modal progress dialog for a restore. RestoreDataViewModel must hold the file and byte
 * totals before the dialog opens, because the opening handler reads them. The caller then pushes
 * raw counts through UpdateProgessBar, UpdateFilesRestored and UpdateErrorCount. Each update
 * stores the value on RestoreDataViewModel and rebuilds display strings from resource templates,
 * raising change notifications so bound views refresh. ResetProgressBar records the start time
 * that the remaining-time estimate depends on, and SetEndOfWork fills the bar. Cancel runs the
 * OnCanceling callback before closing, while Done only closes.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System;
using System.Windows;
using System.Windows.Input;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class RestoringViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
    {
        private int _errorCount;

        private bool _isCancelVisible;

        private bool _isDoneVisible;

        /// <summary>
        /// Holds a byte count, not a percentage: it is set from BytesRestored and, at the end, from
        /// BytesToRestore.
        /// </summary>
        private long _progressBarByte;

        private string _progressBytes;

        private string _progressFiles;

        private string _progressPercent;

        private string _progressTimeRemaining;

        private RestoreDataViewModel _restoreDataViewModel;

        private string _restoreErrorText;

        /// <summary>
        /// Set only by ResetProgressBar; UpdateProgessBar divides bytes restored by the time since
        /// this moment to estimate speed.
        /// </summary>
        private DateTime _restoreStartTime;

        public RestoringViewModel(T parent, string headerText) : base(parent)
        {
            HeaderText = headerText;
            DoneClick = new RelayCommand(OnDoneClick);
            CancelClick = new RelayCommand(OnCancelClick);
            // Because the handler is attached to OnOpening, the buttons and texts are
            // re-initialized every time the dialog opens, not only once.
            OnOpening += RestoringViewModel_OnOpening;
        }

        public ICommand CancelClick { get; set; }

        public ICommand DoneClick { get; set; }

        public int ErrorCount
        {
            get
            {
                return _errorCount;
            }
            set
            {
                _errorCount = value;
                RaisePropertyChanged("ErrorCount");
                // ErrorVisable is computed from ErrorCount and has no setter, so its change must
                // be raised here or the view would not update it.
                RaisePropertyChanged("ErrorVisable");
            }
        }

        public Visibility ErrorVisable
        {
            get
            {
                // Only a positive count shows the error area; zero collapses it.
                if (ErrorCount > 0)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public bool IsCancelVisible
        {
            get
            {
                return _isCancelVisible;
            }
            set
            {
                _isCancelVisible = value;
                RaisePropertyChanged("IsCancelVisible");
            }
        }

        public bool IsDoneVisible
        {
            get
            {
                return _isDoneVisible;
            }
            set
            {
                _isDoneVisible = value;
                RaisePropertyChanged("IsDoneVisible");
            }
        }

        /// <summary>
        /// Cancel callback; the Cancel button closes the dialog only when a handler is attached,
        /// and does nothing otherwise.
        /// </summary>
        public Action OnCanceling;

        public long ProgressBarByte
        {
            get
            {
                return _progressBarByte;
            }
            set
            {
                _progressBarByte = value;
                RaisePropertyChanged("ProgressBarByte");
            }
        }

        public string ProgressBytes
        {
            get
            {
                return _progressBytes;
            }
            set
            {
                _progressBytes = value;
                RaisePropertyChanged("ProgressBytes");
            }
        }

        public string ProgressFiles
        {
            get
            {
                return _progressFiles;
            }
            set
            {
                _progressFiles = value;
                RaisePropertyChanged("ProgressFiles");
            }
        }

        public string ProgressPercent
        {
            get
            {
                return _progressPercent;
            }
            set
            {
                _progressPercent = value;
                RaisePropertyChanged("ProgressPercent");
            }
        }

        public string ProgressTimeRemaining
        {
            get
            {
                return _progressTimeRemaining;
            }
            set
            {
                _progressTimeRemaining = value;
                RaisePropertyChanged("ProgressTimeRemaining");
            }
        }

        public RestoreDataViewModel RestoreDataViewModel
        {
            get
            {
                return _restoreDataViewModel;
            }
            set
            {
                _restoreDataViewModel = value;
                RaisePropertyChanged("RestoreDataViewModel");
            }
        }

        public string RestoreErrorText
        {
            get
            {
                return _restoreErrorText;
            }
            set
            {
                _restoreErrorText = value;
                RaisePropertyChanged("RestoreErrorText");
            }
        }

        /// <summary>
        /// Call this when the restore begins: without it the elapsed time in UpdateProgessBar
        /// counts from the field's default value and the speed comes out near zero.
        /// </summary>
        public void ResetProgressBar()
        {
            _restoreStartTime = DateTime.Now;
        }

        /// <summary>
        /// Returns every display field to empty and replaces RestoreDataViewModel with zero file
        /// and byte totals, so later updates never dereference a null model.
        /// </summary>
        public void ResetRestoringView()
        {
            ProgressBytes = "";
            ProgressFiles = "";
            ProgressPercent = "0%";
            ProgressTimeRemaining = "";
            RestoreDataViewModel = new RestoreDataViewModel(0, 0L);
            ErrorCount = 0;
            RestoreErrorText = "";
            ProgressBarByte = 0L;
        }

        /// <summary>
        /// Forces the final state whatever the last reported byte count was, so the bar and percent
        /// read full even if progress reports stopped short of the total.
        /// </summary>
        public void SetEndOfWork()
        {
            ProgressPercent = "100 %";
            ProgressBarByte = RestoreDataViewModel.BytesToRestore;
        }

        public void UpdateErrorCount(int errorCount)
        {
            ErrorCount = errorCount;
            // Picks one of three resource word forms according to the count, through
            // MessageFormatingHealper, and then formats the count into the chosen template.
            var wordFormByCurrentCulture = MessageFormatingHealper.GetWordFormByCurrentCulture(errorCount, Resources.RestoreErrorTextSingular, Resources.RestoreErrorTextPlural1, Resources.RestoreErrorTextPlural2);
            RestoreErrorText = string.Format(wordFormByCurrentCulture, errorCount);
        }

        /// <summary>
        /// Stores the count on RestoreDataViewModel, then fills NumberFilesOfTotalRestored with the
        /// count, the total, and a word for files that matches the count.
        /// </summary>
        public void UpdateFilesRestored(int numberFilesRestored)
        {
            RestoreDataViewModel.NumberFilesRestored = numberFilesRestored;
            ProgressFiles = string.Format(Resources.NumberFilesOfTotalRestored,
               numberFilesRestored, RestoreDataViewModel.NumberFilesToRestore,
               MessageFormatingHealper.GetWordFormByCurrentCulture(numberFilesRestored, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2));
        }

        /// <summary>
        /// Updates the bar from a cumulative byte count and derives percent, size text and
        /// remaining time. For example, 250 of 1000 bytes after 5000 ms gives "25 %", a rate of
        /// 0.05 bytes per ms, and 750 / 0.05 = 15000 ms, shown as "00:00:15".
        /// </summary>
        public void UpdateProgessBar(long bytesRestored)
        {
            RestoreDataViewModel.BytesRestored = bytesRestored;
            ProgressBarByte = RestoreDataViewModel.BytesRestored;
            // With a zero total only the bar moves; percent, size text and time estimate keep
            // their previous values, and no division by zero occurs.
            if (RestoreDataViewModel.BytesToRestore > 0L)
            {
                // The float result is truncated toward zero by the int cast, so 99.9 shows as "99
                // %".
                ProgressPercent = $"{(int)(bytesRestored / (float)RestoreDataViewModel.BytesToRestore * 100f)} %";
                ProgressBytes = string.Format(Resources.KbRestoredOfTotal, FileHelper.ConvertBytesToKb(bytesRestored), FileHelper.ConvertBytesToKb(RestoreDataViewModel.BytesToRestore));
                var elapsed = DateTime.Now - _restoreStartTime;
                double bytesPerMillisecond = 0.0;
                // Both checks guard the divisions below; while nothing has been restored the rate
                // is zero and the previous time estimate stays displayed.
                if (elapsed.TotalMilliseconds != 0.0)
                {
                    bytesPerMillisecond = bytesRestored / elapsed.TotalMilliseconds;
                    if (bytesPerMillisecond != 0.0)
                    {
                        var timeRemaining = TimeSpan.FromMilliseconds((RestoreDataViewModel.BytesToRestore - bytesRestored) / bytesPerMillisecond);
                        ProgressTimeRemaining = $"{timeRemaining.Hours:D2}:{timeRemaining.Minutes:D2}:{timeRemaining.Seconds:D2}";
                    }
                }
            }
        }

        /// <summary>
        /// Shows Cancel instead of Done and writes starting texts: 0 bytes, 0 files, and zero time
        /// against the totals already on RestoreDataViewModel.
        /// </summary>
        protected void RestoringViewModel_OnOpening(object sender, EventArgs e)
        {
            IsDoneVisible = false;
            IsCancelVisible = true;
            ErrorCount = 0;
            RestoreErrorText = "";
            ProgressPercent = "0 %";
            ProgressTimeRemaining = "00:00:00";
            ProgressBytes = string.Format(Resources.KbRestoredOfTotal, "0 KB", FileHelper.ConvertBytesToKb(RestoreDataViewModel.BytesToRestore));
            ProgressFiles = string.Format(Resources.NumberFilesOfTotalRestored, 0, RestoreDataViewModel.NumberFilesToRestore, MessageFormatingHealper.GetWordFormByCurrentCulture(0, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2));
        }

        private void OnCancelClick()
        {
            // Closing is tied to the callback, so the dialog stays open when no handler is set.
            if (OnCanceling != null)
            {
                OnCanceling();
                IsOpened = false;
            }
        }

        private void OnDoneClick()
        {
            IsOpened = false;
        }
    }
}
