/*
 * Modal dialog that walks through a list of files whose paths are too long, showing one entry at a
 * time through the path, original path and file name properties. Its commands only forward to
 * public Action callbacks that the owner assigns. Skipping the shown file removes it from the list
 * and moves on to the next one, closing when none remain. The first entry is shown when the dialog
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Enums;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
	public class PathToLongPopupViewModel<T> : ModalDialogViewModel<T> where T : ViewModel
	{

		public String SelectedPath { get; set; } = "";
		private string _message;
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



        public IDictionary<string, RestoreFileViewModel> FileToRestore { get; set; }

		private String _fileName = "";
		public string FileName
		{
			get
			{
				return _fileName;
			}
			set
			{
				_fileName = value;
				RaisePropertyChanged(nameof(FileName));
			}
		}
		private String _filePath = "";
		public string FilePath
		{
			get
			{
				return _filePath;
			}
			set
			{
				_filePath = value;
				RaisePropertyChanged(nameof(FilePath));
			}
		}

		private String _originalPath = "";
		public string OriginalPath
		{
			get
			{
				return _originalPath;
			}
			set
			{
				_originalPath = value;
				RaisePropertyChanged(nameof(OriginalPath));
			}
		}
		private String _shorterPathTooltip = "";
		public string ShorterPathTooltip
		{
			get
			{
				return _shorterPathTooltip;
			}
			set
			{
				_shorterPathTooltip = value;
				RaisePropertyChanged(nameof(ShorterPathTooltip));
			}
		}

		private string _skipAllFileWithToLongPathToolTip = "";
		/// <summary>
		/// Holds the caller's list by reference, so skipped entries are removed from the caller's
		/// list as well.
		/// </summary>
		private List<KeyValuePair<String, RestoreFileViewModel>> _withToLongPath;
		private KeyValuePair<String, RestoreFileViewModel> _selectedFile;

		public RestoreLocationType RestoreLocationType { get; set; }

		public PathToLongPopupViewModel(T parent, List<KeyValuePair<String, RestoreFileViewModel>> withToLongPath) : base(parent)
		{
			_withToLongPath = withToLongPath;
			// The lambdas read the callback fields when they run, so the callbacks can be assigned
			// after construction; callbacks left unset do nothing.
			ChangePath = new RelayCommand(() =>
			{
				OnChangeFilePathClick();
			}
			);
			SkipAllFiles = new RelayCommand(() =>
			{
				OnSkipAllFiles?.Invoke();
			}
			);
			SkipSelectedFile = new RelayCommand(() =>
			{
				OnSkipSelectedFileClick();
			}
		   );

			Cancel = new RelayCommand(() =>
			{
				OnCancel?.Invoke();
			}
			);
			OnOpening += PathToLongPopupViewModel_OnOpening;

		}

		protected void OnChangeFilePathClick()
		{
            OnChangePath?.Invoke();
		}
		protected void OnSkipSelectedFileClick()
		{
            // The callback receives the entry before it is removed; Remove drops the first pair
            // equal to it by key and value.
            OnSkipSelectedFile?.Invoke(_selectedFile);
            _withToLongPath.Remove(_selectedFile);
			if (_withToLongPath.Count > 0)
				GetNextElement();
			else
                OnCloseWindow?.Invoke();
		}
        
		protected void PathToLongPopupViewModel_OnOpening(object sender, EventArgs e)
		{
			HeaderText = Resources.SelectedPathTooLong;


			// With a null or empty list, the message and file fields keep their empty defaults.
			if (_withToLongPath != null && _withToLongPath.Count > 0)
			{
				Message = Resources.SelectedPathTooLongMessage;
				GetNextElement();
			}
		}
		private void GetNextElement()
		{
			// On an empty list, FirstOrDefault gives a default pair with a null Value, which falls
			// through to closing the window.
			_selectedFile = _withToLongPath.FirstOrDefault();

			if (_selectedFile.Value != null)
			{
				FilePath = _selectedFile.Key;
				// The tooltip shows the number of entries still pending, including the one
				// displayed; for example, 3 when three remain.
				SkipAllFileWithToLongPathToolTip = String.Format(Resources.SkipAllFileWithToLongPath, _withToLongPath.Count);
				OriginalPath = _selectedFile.Value.Hl;
				FileName = _selectedFile.Value.DisplayName;
			}
			else
				OnCloseWindow?.Invoke();
		}

        /// <summary>
        /// These are plain delegate fields, not events, so assigning one replaces any earlier
        /// callback.
        /// </summary>
        public Action OnChangePath;
        public Action OnCloseWindow;
        public Action OnCancel;
        public Action OnSkipAllFiles;
        public Action<KeyValuePair<String, RestoreFileViewModel>> OnSkipSelectedFile;
        public ICommand Cancel { get; set; }
		public ICommand ChangePath { get; set; }
		public ICommand SkipAllFiles { get; set; }
		public ICommand SkipSelectedFile { get; set; }
		public string SkipAllFileWithToLongPathToolTip
		{
			get
			{
				return _skipAllFileWithToLongPathToolTip;
			}
			set
			{
				_skipAllFileWithToLongPathToolTip = value;
				RaisePropertyChanged(nameof(SkipAllFileWithToLongPathToolTip));
			}
		}
	}
}
