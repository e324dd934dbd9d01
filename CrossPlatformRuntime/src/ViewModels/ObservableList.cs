using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CrossPlatformRuntime.ViewModels
{
    /// <summary>
    /// A list that raises collection change notices, and PropertyChanged for Count and the indexer
    /// as a public event.
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>
    {
        public new event PropertyChangedEventHandler PropertyChanged
        {
            add { base.PropertyChanged += value; }
            remove { base.PropertyChanged -= value; }
        }
    }
}
