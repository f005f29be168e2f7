/*
 * Backs a modal prompt for a device's encryption password, with DeviceName feeding the formatted
 * Question text. The entered password is held as a SecureString, and the Password property
 * converts it to and from plain text for binding. OK and Cancel are reported only through the OnOk
 * and OnCancelClick callbacks, which the owner assigns; when a callback is null that button has no
 * effect from this class.
 */
using System;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class EncryptionPasswordDialogViewModel<T> : OkCancelModalDialogViewModel<T> where T : ViewModel
    {
        public Action OnCancelClick;
        public Action OnOk;
        private string _deviceName;
        private System.Security.SecureString _encryptionPassword;

        public EncryptionPasswordDialogViewModel(T parent)
            : base(parent)
        {
            OkClick = new RelayCommand(OnOkClick);
            OkText = Resources.Ok;
            CancelText = Resources.Cancel;
            HeaderText = Resources.EncryptedDevice;

            PopupHeight = 200;
            PopupWidth = 400;
        }

        protected override void OnCancel()
        {
            // The base cancel handling runs before the owner's callback.
            base.OnCancel();
            if (this.OnCancelClick != null)
                this.OnCancelClick.Invoke();
        }
        /// <summary>
        /// Does not close the dialog itself; whatever happens on OK is left to the OnOk callback.
        /// </summary>
        private void OnOkClick()
        {
            if (this.OnOk != null)
                this.OnOk.Invoke();
        }

        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                _deviceName = value;
                RaisePropertyChanged("DeviceName");
                // Question is built from DeviceName, so it is announced together with it.
                RaisePropertyChanged("Question");
            }
        }

        public System.Security.SecureString EncryptionPassword
        {
            get
            {
                return _encryptionPassword;
            }
            set
            {
                _encryptionPassword = value;
                RaisePropertyChanged("EncryptionPassword");

            }
        }
        public string Password
        {
            get
            {
                return _encryptionPassword.ToInsecureString();
            }
            set
            {
                // Goes through EncryptionPassword, so the change notification raised is for
                // EncryptionPassword, not Password.
                EncryptionPassword = value.ToSecureString();
            }
        }

        public string Question
        {
            get
            {
                return string.Format(Resources.InsertEncryptionPassword, this.DeviceName);
            }
        }
    }
}
