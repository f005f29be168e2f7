/*
 * Abstract root of the restore tree, whose children are directory nodes. RefreshView stores the
 * point in time, show-deleted flag and page size, clears the children, reloads them synchronously
 * on the calling thread, and then expands the tree to CurrentPath. LoadChildren does the same load
 * on a background task and logs any fault. UpdateTreeView walks every directory node so each
 * refreshes its DirectoryExists binding.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Tallatix.Kodo.Core.Mvvm.Restore
{
	public abstract class RootItemViewModel : TreeViewItemViewModel
	{
		public RootItemViewModel(bool addDummyObject, TreeViewItemType treeViewItemType) : base(addDummyObject, treeViewItemType)
		{
		}

		public string CurrentPath { get; set; }

		public bool IsExternalDevice { get; protected set; }

		public string Password { get; set; }

		public bool ShowDeleted { get; set; }

		protected DateTime PointInTime { get; set; }

		public void ClearAll()
		{
			foreach (var child in Children.OfType<DirectoryItemViewModel>())
			{
				child.ClearAll();
			}
			ClearChildsInDispatcher();
		}

		public bool IsAnythingChecked()
		{
			// ToList takes a snapshot, so changes to Children during the scan don't break the
			// enumeration.
			foreach (var child in Children.OfType<DirectoryItemViewModel>().ToList())
			{
				if ((child != null) && child.IsAnythingChecked())
				{
					return true;
				}
			}
			return false;
		}

		public void RefreshView(DateTime pointInTime, bool showDeleted, int? pageSize = null)
		{
			PointInTime = pointInTime;
			ShowDeleted = showDeleted;
			PageSize = pageSize;
			if (IsLoaded)
			{
				ClearChildsInDispatcher();
			}
			// Unlike LoadChildren, this blocks the caller until loading finishes, so the expansion
			// below sees the new children.
			LoadChildrenSynch();
			ExpandToSelectedDirectory(CurrentPath);
		}

		public void UpdateTreeView(DirectoryItemViewModel parent = null)
		{
			// With no argument, the walk starts at the root's children; each node passed down gets
			// UpdateView through GetChildren before its own children are visited.
			var items = (parent == null) ? Children.OfType<DirectoryItemViewModel>() : GetChildren(parent);
			foreach (var child in items)
			{
				UpdateTreeView(child);
			}
		}

		protected void ClearChildsInDispatcher()
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				Children.Clear();
			});
		}

		protected override void LoadChildren()
		{
			Task.Factory.StartNew(LoadChildrenSynch).ContinueWith(baseLoadChildrenTask =>
			{
				// Faults are logged with Serilog rather than rethrown, and the base load still
				// runs if the root is marked loaded.
				if (baseLoadChildrenTask.IsFaulted)
				{
					Log.Error(baseLoadChildrenTask.Exception, "LoadChildren error:");
				}
				if (IsLoaded)
				{
					base.LoadChildren();
				}
			});
		}

		private IEnumerable<DirectoryItemViewModel> GetChildren(DirectoryItemViewModel parent)
		{
			parent.UpdateView();
			return parent.Children.OfType<DirectoryItemViewModel>();
		}

		public abstract void ExpandToSelectedDirectory(string path);

		protected abstract void LoadChildrenSynch();

		public abstract bool IsEncrypted { get; }

		public abstract bool IsOriginalLocationEnable { get; }
	}
}
