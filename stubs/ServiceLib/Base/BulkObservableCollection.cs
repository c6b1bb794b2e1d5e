// Stand-in for the outside library ServiceLib: its collection that replaces its whole content at once.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ServiceLib.Base;

/// <summary>A collection whose whole content can be replaced with one change notification.</summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceRange(IEnumerable<T> items)
    {
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
