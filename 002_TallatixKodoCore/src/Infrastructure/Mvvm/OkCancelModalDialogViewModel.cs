/*
 * Adds OK and Cancel commands and their captions to the modal dialog. CancelClick is built in the
 * constructor, while OkClick stays null until it is assigned.
 */
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Popup with OK and Cancel buttons: the subclass sets OkClick; Cancel closes the dialog.
    /// </summary>
    public class OkCancelModalDialogViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
    {
        private string _cancelText;
        private string _okText;

        public OkCancelModalDialogViewModel(T parent) : base(parent)
        {
            CancelClick = new RelayCommand(OnCancel);
        }

        public ICommand CancelClick { get; set; }

        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        public ICommand OkClick { get; set; }

        public string OkText
        {
            get { return _okText; }
            set
            {
                _okText = value;
                RaisePropertyChanged("OkText");
            }
        }

        /// <summary>
        /// Closing through IsOpened raises its change notification but not OnOpening. An override
        /// that needs to close the dialog should call the base method.
        /// </summary>
        protected virtual void OnCancel()
        {
            IsOpened = false;
        }
    }
}
