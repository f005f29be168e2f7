/*
 * Event data wrapping one IncludeExclude entry, passed in at construction and not reassignable
 * from outside.
 */
using Tallatix.Kodo.Core.Model.Configuration;
using System;

namespace Tallatix.Kodo.Core.Mvvm.Configuration.Events
{
	public class IncludeExcludeEventArgs : EventArgs
	{
		public IncludeExcludeEventArgs(IncludeExclude includeExclude)
		{
			IncludeExclude = includeExclude;
		}

		public IncludeExclude IncludeExclude { get; private set; }
	}
}
