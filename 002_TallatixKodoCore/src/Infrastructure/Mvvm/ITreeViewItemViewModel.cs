/*
 * Tree node contract for the views: a name, child nodes, and expanded and selected state that
 * raise change notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    public interface ITreeViewItemViewModel : INotifyPropertyChanged
    {
        ObservableCollection<ITreeViewItemViewModel> Children { get; }

        bool IsExpanded { get; set; }

        bool IsSelected { get; set; }

        string Name { get; set; }
    }
}
