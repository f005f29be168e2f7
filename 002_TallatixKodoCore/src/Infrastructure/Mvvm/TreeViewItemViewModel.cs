using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Node of a lazily loaded tree: a node created with a dummy child loads its children on the
    /// first expand. The static paging members are shared by the whole restore tree.
    /// </summary>
    public class TreeViewItemViewModel : ViewModel, ITreeViewItemViewModel
    {
        private static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel();
        private static int? _totalPages;

        private bool _isExpanded;
        private bool _isLoaded;
        private bool _isSelected;
        private string _name;

        public static event Action TotalPagesChanged;

        protected TreeViewItemViewModel()
        {
            Children = new ObservableCollection<ITreeViewItemViewModel>();
        }

        protected TreeViewItemViewModel(bool addDummyChild, TreeViewItemType type) : this()
        {
            ItemType = type;
            if (addDummyChild)
            {
                Children.Add(DummyChild);
            }
        }

        public static int PageNumber { get; set; } = 1;

        public static int? PageSize { get; set; }

        public static int? TotalPages
        {
            get { return _totalPages; }
            set
            {
                _totalPages = value;
                TotalPagesChanged?.Invoke();
            }
        }

        public ObservableCollection<ITreeViewItemViewModel> Children { get; }

        private bool HasDummyChild
        {
            get { return Children.Count == 1 && Children[0] == DummyChild; }
        }

        /// <summary>
        /// The first expand of a node holding the dummy child removes it and loads the children.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }

                if (value && HasDummyChild)
                {
                    RemoveDummyChild();
                    LoadChildren();
                }
            }
        }

        public bool IsLoaded
        {
            get { return _isLoaded; }
            protected set
            {
                _isLoaded = value;
                RaisePropertyChanged("IsLoaded");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                    OnSelectedChanged(value);
                }
            }
        }

        public TreeViewItemType ItemType { get; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Run once, after the children have been loaded.
        /// </summary>
        public Action OnLoaded { get; set; }

        /// <summary>
        /// Subclasses add the children, then call this to mark the node loaded and run OnLoaded.
        /// </summary>
        protected virtual void LoadChildren()
        {
            IsLoaded = true;

            var onLoaded = OnLoaded;
            OnLoaded = null;
            onLoaded?.Invoke();
        }

        protected virtual void OnSelectedChanged(bool isSelected)
        {
        }

        private void RemoveDummyChild()
        {
            // Children is bound to the view, so it is changed on the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => Children.Remove(DummyChild));
            }
            else
            {
                Children.Remove(DummyChild);
            }
        }
    }
}
