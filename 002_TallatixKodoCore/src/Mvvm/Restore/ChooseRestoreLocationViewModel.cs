/*
 * Backs a modal dialog where the user chooses to restore either to the original location or to
 * another folder, then passes that choice to the parent RestoreViewModel. The constructor wires
 * the OK command to OnRestore and a Browse command that opens a folder picker and writes its
 * result into SelectedPath. Setting RestoreLocation also switches IsDifferentLocationEnabled,
 * which the view can use to enable the path controls. Header text and popup size are applied from
 * the OnOpening handler each time the dialog opens.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Enums;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class ChooseRestoreLocationViewModel : OkCancelModalDialogViewModel<RestoreViewModel>, IDataErrorInfo
    {
        private bool _isDifferentLocationEnabled;
        private bool _isOriginalLocationEnabled = true;
        private RestoreLocationType _restoreLocation;

        private string _selectedPath;

        public ChooseRestoreLocationViewModel(RestoreViewModel parent)
            : base(parent)
        {
            // CanRestore is given to the OK command together with OnRestore, so whether OK is
            // allowed follows the chosen location and path.
            OkClick = new RelayCommand<object>(OnRestore, CanRestore);
            BrowseClick = new RelayCommand(OnBrowseClick);
            this.OnOpening += RestorePopupViewModel_OnOpening;
            OkText = Resources.Restore;
            CancelText = Resources.Cancel;
        }

        /// <summary>
        /// Any location other than DifferentLocation passes at once; DifferentLocation needs a
        /// non-empty path that exists on disk, so a folder removed after browsing makes this return
        /// false.
        /// </summary>
        private bool CanRestore(object sender)
        {
            if (_restoreLocation == RestoreLocationType.DifferentLocation)
            {
                if (string.IsNullOrEmpty(this._selectedPath))
                    return false;
                else if (!System.IO.Directory.Exists(this._selectedPath))
                    return false;
            }

            return true;
        }

        private void OnBrowseClick()
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.ShowDialog();

            // The picker's path is stored as returned; CanRestore then judges whether it is
            // usable.
            this.SelectedPath = dlg.SelectedPath;
        }

        private void OnRestore(object sender)
        {
            try
            {
                // The dialog is closed before the restore starts, and an exception from
                // Parent.Restore is only logged, so a failed restore still leaves the dialog
                // closed.
                this.IsOpened = false;
                this.Parent.Restore(RestoreLocation);

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "OnRestore error:");
            }
        }

        private void RestorePopupViewModel_OnOpening(object sender, EventArgs e)
        {
            HeaderText = Resources.ChooseRestoreLocation;

            PopupHeight = 235;
            PopupWidth = 400;
        }

        public ICommand BrowseClick { get; set; }

        public bool IsDifferentLocationEnabled
        {
            get
            {
                return _isDifferentLocationEnabled;
            }
            set
            {
                this._isDifferentLocationEnabled = value;

                RaisePropertyChanged("IsDifferentLocationEnabled");
            }
        }
        public bool IsOriginalLocationEnabled
        {
            get
            {
                return _isOriginalLocationEnabled;
            }
            set
            {
                this._isOriginalLocationEnabled = value;

                RaisePropertyChanged("IsOriginalLocationEnabled");
            }
        }

        public RestoreLocationType RestoreLocation
        {
            get
            {
                return _restoreLocation;
            }
            set
            {
                this._restoreLocation = value;

                this.RaisePropertyChanged("RestoreLocation");

                // Keeps the enabled flag in step with the choice: DifferentLocation sets it true
                // and every other value sets it false.
                if (value == RestoreLocationType.DifferentLocation)
                {
                    this.IsDifferentLocationEnabled = true;

                }
                else
                    this.IsDifferentLocationEnabled = false;
            }
        }

        public string SelectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                _selectedPath = value;
                RaisePropertyChanged("SelectedPath");
            }
        }

    }
}
