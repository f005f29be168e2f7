/*
 * Abstract restore-tree node for a directory. Setting IsChecked pushes the value down to loaded
 * child directories and to loaded files, and IsAnythingChecked searches the same subtree upward
 * for any checked item. Subclasses supply the real loading in LoadChildrenSynch, which
 * LoadChildren runs on a background task before handing over to the base tree logic. Static events
 * are shared by every instance, so one subscription hears selection and loading from all nodes.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
	public abstract class DirectoryItemViewModel : TreeViewItemViewModel
	{
		protected string _fullName;
		protected bool _isChecked;
		private bool _isDeleted;
		/// <summary>
		/// Static, so one lock object is shared by every directory node of every subclass.
		/// </summary>
		protected static readonly object _locker = new object();
		protected DateTime _pointInTime;

		public DirectoryItemViewModel(bool addDummyObject, TreeViewItemType treeViewItemType) : base(addDummyObject, treeViewItemType)
		{
		}

		public static event Action<DirectoryItemViewModel> SelectedDirectoryChanged;

		public static event Action<string> ChildsLoaded;

		public static event Action<string> ChildsLoading;

		/// <summary>
		/// Unsubscribes every SelectedDirectoryChanged handler; ChildsLoaded and ChildsLoading
		/// handlers are left attached.
		/// </summary>
		public static void ResetEvent()
		{
			if (SelectedDirectoryChanged != null)
			{
				foreach (Delegate del in SelectedDirectoryChanged.GetInvocationList())
				{
					SelectedDirectoryChanged -= del as Action<DirectoryItemViewModel>;
				}
			}
		}

		protected void SetChildsLoaded(string guid)
		{
			// The event is invoked with no null check, so a handler must already be subscribed
			// when this runs; the same holds for the two raisers below.
			ChildsLoaded(guid);
		}

		protected void SetChildsLoading(string guid)
		{
			ChildsLoading(guid);
		}

		protected virtual void SetSelectedDirectoryChanged()
		{
			SelectedDirectoryChanged(this);
		}

		public void ClearAll()
		{
			// Clears depth-first, grandchildren before children; an unloaded node is skipped
			// entirely.
			if (IsLoaded)
			{
				foreach (var child in Children.OfType<DirectoryItemViewModel>())
				{
					child.ClearAll();
				}
				ClearChildsInDispatcher();
			}
		}

		public bool IsAnythingChecked()
		{
			// Short-circuits: the node's own flag first, then its files only if they are loaded,
			// then each child directory recursively.
			if (IsChecked)
			{
				return true;
			}
			if (IsFilesLoaded)
			{
				foreach (var file in Files)
				{
					if (file.IsChecked)
					{
						return true;
					}
				}
			}
			foreach (var child in Children.OfType<DirectoryItemViewModel>())
			{
				if (child.IsAnythingChecked())
				{
					return true;
				}
			}
			return false;
		}

		public void UpdateView()
		{
			RaisePropertyChanged(nameof(DirectoryExists));
		}

		protected void ClearChildsInDispatcher()
		{
			// Invoke is synchronous on the UI dispatcher, because Children is bound to the view
			// and must be changed on its thread.
			Application.Current.Dispatcher.Invoke(() =>
			{
				Children.Clear();
			});
		}

		protected override void LoadChildren()
		{
			// The continuation runs whether or not LoadChildrenSynch faulted, and the base load
			// happens only if the node is still marked loaded.
			Task.Factory.StartNew(LoadChildrenSynch).ContinueWith(baseLoadChildrenTask =>
			{
				if (IsLoaded)
				{
					base.LoadChildren();
				}
			});
		}

		public abstract bool DirectoryExists { get; }

		public abstract String FullName { get; set; }

		public ObservableCollection<RestoreFileViewModel> Files { get; protected set; }

		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				// CheckingCounter changes only on a real change, so repeated sets don't
				// double-count, although children and files are updated every time.
				if (value != _isChecked)
				{
					CheckingCounter.Update(value);
				}
				_isChecked = value;
				if (IsLoaded)
				{
					foreach (var child in Children.OfType<DirectoryItemViewModel>())
					{
						child.IsChecked = value;
					}
				}
				if (Files != null && Files.Count > 0)
				{
					foreach (RestoreFileViewModel file in Files)
					{
						file.IsChecked = IsChecked;
					}
				}
				RaisePropertyChanged(nameof(IsChecked));
			}
		}

		public bool IsFilesLoaded { get; protected set; } = false;

		public TreeViewItemViewModel Parent { get; protected set; }

		public bool ShowDeleted { get; set; }

		public abstract String UrlPath { get; }

        public abstract String OriginalDevice { get; }

		protected bool IncludeSubdirectories { get; set; } = false;

		protected bool IsDeleted
		{
			get { return _isDeleted; }
			set
			{
				_isDeleted = value;
				RaisePropertyChanged(nameof(IsDeleted));
			}
		}


		public abstract List<RestoreFileViewModel> GetCheckedFiles();

		public abstract List<DirectoryItemViewModel> GetCheckedTopDirectories();

		public abstract ObservableCollection<RestoreFileViewModel> GetFilesInDirectory();

		public abstract void SelectDirectory(String path);

		protected abstract void LoadChildrenSynch();
	}
}
