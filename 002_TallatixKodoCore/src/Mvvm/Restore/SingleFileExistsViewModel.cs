/*
 * Backs a modal prompt shown when a restored file already exists at its target. The Overwrite and
 * Skip commands call the OnOverwrite and OnSkip delegates; the owner must assign both before a
 * button is pressed, since an unassigned delegate throws NullReferenceException when invoked.
 * Neither command closes the dialog here. The header is set from resources on every open, and
 * FilePath names the conflicting file.
 */
using System;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
    public class SingleFileExistsViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
    {
        private string _filePath;

        public SingleFileExistsViewModel(T parent) : base(parent)
        {
            OverwriteClick = new RelayCommand(() =>
            {
                OnOverwrite();
            });
            SkipClick = new RelayCommand(() =>
            {
                OnSkip();
            });
            OnOpening += FileExistsPopupViewModel_OnOpening;
        }

        public Action OnOverwrite;

        public Action OnSkip;
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        public ICommand OverwriteClick { get; set; }

        public ICommand SkipClick { get; set; }

        protected void FileExistsPopupViewModel_OnOpening(object sender, EventArgs e)
        {
            HeaderText = Resources.FileAlreadyExists;
        }
    }
}
