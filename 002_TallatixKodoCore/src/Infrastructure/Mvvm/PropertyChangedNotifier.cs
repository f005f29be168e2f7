using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Raises PropertyChanged for bound views. Data types sent over the local API derive from it,
    /// so it uses no WPF type and the event is not serialized.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
