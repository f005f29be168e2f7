using System;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Popup owned by a screen. The owner sets the dialog's inputs, then opens it with IsOpened;
    /// OnOpening is raised on every opening so the dialog can build its texts.
    /// </summary>
    public class ModalDialogViewModel<T> : ViewModel where T : ViewModel
    {
        private string _headerText;
        private bool _isOpened;
        private double _popupHeight;
        private double _popupWidth;

        public ModalDialogViewModel(T parent)
        {
            Parent = parent;
        }

        public event EventHandler OnOpening;

        public string HeaderText
        {
            get { return _headerText; }
            set
            {
                _headerText = value;
                RaisePropertyChanged("HeaderText");
            }
        }

        public bool IsOpened
        {
            get { return _isOpened; }
            set
            {
                if (value)
                {
                    OnOpening?.Invoke(this, EventArgs.Empty);
                }
                _isOpened = value;
                RaisePropertyChanged("IsOpened");
            }
        }

        public T Parent { get; }

        public double PopupHeight
        {
            get { return _popupHeight; }
            set
            {
                _popupHeight = value;
                RaisePropertyChanged("PopupHeight");
            }
        }

        public double PopupWidth
        {
            get { return _popupWidth; }
            set
            {
                _popupWidth = value;
                RaisePropertyChanged("PopupWidth");
            }
        }
    }
}
