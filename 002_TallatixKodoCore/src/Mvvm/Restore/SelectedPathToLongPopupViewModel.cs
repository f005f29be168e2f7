/*
 * Modal dialog whose header and message are set from resources in the constructor; its single OK
 * command invokes the OnOk callback if one is assigned.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using System;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
	public class SelectedPathToLongPopupViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
	{
		private string _message;
        /// <summary>
        /// A plain delegate field that the OK command reads when it runs, so it can be set after
        /// construction.
        /// </summary>
        public Action OnOk;
        public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
				RaisePropertyChanged(nameof(Message));
			}
		}

		
		public ICommand OkCommand { get; set; }

		public SelectedPathToLongPopupViewModel(T parent) : base(parent)
		{
			OkCommand = new RelayCommand(() =>
			{
				OnOk?.Invoke();
			}
			);
			HeaderText = Resources.SelectedPathTooLong;
			Message = Resources.SelectedPathIsToLong;

		}
	}
}
