/*
 * Dialog model that asks what to do when restored files already exist. Each of its four commands
 * invokes one of the public Action fields, so the owner must assign those actions before a button
 * is used. When the dialog opens, the header and message are built from NumberOfExistingFiles, so
 * the count must be set before opening.
 */
using System;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class FilesExistViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
    {
        /// <summary>
        /// Callbacks the owner sets. Each command invokes one of them directly.
        /// </summary>
        public Action OnCancel;
        public Action OnDecidePerFile;
        public Action OnOverwrite;
        public Action OnSkip;

        private string _message;

        public FilesExistViewModel(T parent) : base(parent)
        {
            OverwriteClick = new RelayCommand(() => OnOverwrite());
            SkipClick = new RelayCommand(() => OnSkip());
            DecidePerFileClick = new RelayCommand(() => OnDecidePerFile());
            CancelClick = new RelayCommand(() => OnCancel());
            OnOpening += FilesExistViewModel_OnOpening;
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

        public int NumberOfExistingFiles { get; set; }

        public ICommand CancelClick { get; set; }

        public ICommand DecidePerFileClick { get; set; }

        public ICommand OverwriteClick { get; set; }

        public ICommand SkipClick { get; set; }

        protected void FilesExistViewModel_OnOpening(object sender, EventArgs e)
        {
            HeaderText = Resources.FilesAlreadyExist;
            // A count above one selects the plural text, so 3 yields the many-files message with 3
            // formatted in. A count of 0 or 1 uses the single-file text.
            Message = string.Format(
                NumberOfExistingFiles > 1
                    ? Resources.MoreFilesWithSameNameInLocation
                    : Resources.OneFileWithSameNameInLocation,
                NumberOfExistingFiles);
        }
    }
}
