/*
 * Event data carrying two lists of include/exclude entries, one for included directories and one
 * for excluded; the constructor stores the references it receives, and only the class can reassign
 * them.
 */
using Tallatix.Kodo.Core.Model.Configuration;
using System;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Mvvm.Configuration.Events
{
	public class AddIncludeExcludeEventArgs : EventArgs
	{
		public AddIncludeExcludeEventArgs(List<IncludeExclude> includedDirectories, List<IncludeExclude> excludedDirectories)
		{
			IncludedDirectories = includedDirectories;
			ExcludedDirectories = excludedDirectories;
		}

		public List<IncludeExclude> IncludedDirectories { get; private set; }
		public List<IncludeExclude> ExcludedDirectories { get; private set; }
	}
}
