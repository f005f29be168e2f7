/*
 * Edits one IncludeExclude model through bindable properties: setters write into the model first,
 * then raise change notifications and validation errors. Extensions are kept twice, in the model's
 * own list and in an ObservableCollection mirror for the view, and every add, remove or replace
 * edits both by extension Id so they stay in step. Path validity is judged by the model and by
 * DirectoryHelper pattern checks.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
	public class IncludeExcludeViewModel : ViewModel
	{
		private ObservableCollection<FileExtension> _extensions;
		private IncludeExclude _includeExclude;

		public IncludeExcludeViewModel()
		{
			_extensions = new ObservableCollection<FileExtension>();
			_includeExclude = new IncludeExclude();
		}

		public IncludeExcludeViewModel(IncludeExclude includeExclude)
		{
			_includeExclude = includeExclude;
			// The mirror is a separate collection seeded from the model's list, so later edits
			// must touch both, as AddExtension and RemoveExtension do.
			_extensions = new ObservableCollection<FileExtension>(includeExclude.Extensions);
			// Going through the Path setter instead of the field runs validation and raises errors
			// for the loaded entry straight away.
			Path = includeExclude.Path;
		}

		public IncludeExcludeViewModel(IncludeExcludeEntryType entryType, bool isCustom)
		{
			_includeExclude = new IncludeExclude(String.Empty, entryType, isCustom);
			_extensions = new ObservableCollection<FileExtension>(_includeExclude.Extensions);
			Path = String.Empty;
		}

		public bool IsValid()
		{
			// A path starting with two backslashes is checked as a share pattern, and any other
			// path as a local path pattern; a null or empty path is never valid.
			return !String.IsNullOrEmpty(Path) && (Path.StartsWith("\\\\") ? DirectoryHelper.IsValidSharePathPattern(Path) : DirectoryHelper.IsValidPathPattern(Path));
		}

		public void AddExtension(FileExtension extension)
		{
			// Null extensions and extensions whose Id is already present are ignored, so adding
			// the same Id twice leaves one entry.
			if (extension != null && !_includeExclude.Extensions.Any(ee => ee.Id == extension.Id))
			{
				_includeExclude.Extensions.Add(extension);
				_extensions.Add(extension);
				RaisePropertyChanged(nameof(Extensions));
			}
		}

		public void RemoveExtension(FileExtension extension)
		{
			if (extension != null)
			{
				_includeExclude.Extensions.RemoveAll(e => e.Id == extension.Id);
				// The matches are snapshotted with ToList because removing from the
				// ObservableCollection while enumerating it would throw.
				foreach (var e in _extensions.Where(e => e.Id == extension.Id).ToList())
				{
					_extensions.Remove(e);
				}
				RaisePropertyChanged(nameof(Extensions));
			}
		}

		/// <summary>
		/// An empty path still counts as presentable, so a new entry can show a tree before
		/// anything is typed.
		/// </summary>
		public bool CanPatternBePresentedAsTree => String.IsNullOrEmpty(Path) || _includeExclude.IsValid();

		[Required(ErrorMessageResourceType = typeof(Properties.Resources), ErrorMessageResourceName = "CannotBeEmpty")]
		public ObservableCollection<FileExtension> Extensions
		{
			get { return _extensions; }
			set
			{
				// Synchronises by Id: first drops model entries whose Id is absent from the new
				// value, then adds the new Ids to both lists.
				foreach (var e in _includeExclude.Extensions.ToList())
				{
					if (!value.Any(ee => ee.Id == e.Id))
					{
						_includeExclude.Extensions.Remove(e);
						_extensions.Remove(e);
					}
				}
				foreach (var e in value.ToList())
				{
					if (!_includeExclude.Extensions.Any(ee => ee.Id == e.Id))
					{
						_includeExclude.Extensions.Add(e);
						_extensions.Add(e);
					}
				}
				if (value != null && value.Count > 0)
				{
					// Each extension must be exactly "*.*" or "*." followed by one to six letters
					// or digits, ignoring case; for example, "*.docx" passes but "*.backup1"
					// (seven characters) fails.
					Regex regex = new Regex(@"^(\*\.\*)$|^(\*\.[a-zA-Z0-9]{1,6})$", RegexOptions.IgnoreCase);
					foreach (FileExtension e in value)
					{
						if (!regex.IsMatch(e.Extension))
						{
							RaiseError(true, nameof(Extensions), String.Format(Resources.Invalid, e));
							// Returning on the first bad entry leaves the error set and skips
							// attribute validation and the change notification.
							return;
						}
					}
					RaiseError(false, nameof(Extensions), null);
				}
				Validate(nameof(Extensions));
				RaisePropertyChanged(nameof(Extensions));
			}
		}

		public IncludeExclude IncludeExclude => _includeExclude;

		public bool IsCustom
		{
			get { return _includeExclude.IsCustom; }
			set
			{
				_includeExclude.IsCustom = value;
				RaisePropertyChanged(nameof(IsCustom));
			}
		}

		[StringLength(50)]
		public string MgmtClass
		{
			get { return _includeExclude.MgmtClass; }
			set
			{
				_includeExclude.MgmtClass = value;
				RaisePropertyChanged(nameof(MgmtClass));
			}
		}

		[Required(ErrorMessageResourceType = typeof(Properties.Resources), ErrorMessageResourceName = "CannotBeEmpty")]
		public string Path
		{
			get { return _includeExclude.Path; }
			set
			{
				// The model is updated before IsValid is asked, so the error flag reflects the new
				// path.
				_includeExclude.Path = value;
				RaisePropertyChanged(nameof(Path));
				Validate(nameof(Path));
				RaiseError(!_includeExclude.IsValid(), nameof(Path), String.Format(Resources.Invalid, _includeExclude.Path));
			}
		}

		public string RootDirectorySearchPath
		{
			get
			{
				// Cuts at the first "\...\" marker and keeps its leading backslash; for example,
				// "C:\Data\...\*.txt" finds index 7, so the result is "C:\Data\". A path without
				// the marker is returned whole.
				int index = Path.IndexOf(@"\...\");
				return index >= 0 ? Path.Substring(0, index + 1) : Path;
			}
		}

		public IncludeExcludeEntryType Type => _includeExclude.Type;
	}
}
