/*
 * Event data with one boolean, fixed at construction, that only the class can reassign.
 */
using System;

namespace Tallatix.Kodo.Core.Mvvm.Configuration.Events
{
	public class DirectoryItemCheckedEventArgs : EventArgs
	{
		public DirectoryItemCheckedEventArgs(bool clearExcludedDirectories)
		{
			ClearExcludedDirectories = clearExcludedDirectories;
		}

		public bool ClearExcludedDirectories { get; private set; }
	}
}
