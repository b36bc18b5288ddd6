using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that can drop a whole run of items from the front as
/// one change notification instead of one per item.
/// </summary>
public sealed class LineBuffer : ObservableCollection<string>
{
    /// <summary>
    /// Drops the first <paramref name="count"/> items and raises a single reset.
    /// </summary>
    public void RemoveFromFront(int count)
    {
        if (count <= 0)
        {
            return;
        }

        ((List<string>)Items).RemoveRange(0, count);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // Count, the indexer and a reset are raised together to match what the base class signals
        // after a clear, so that bound views reread the whole list.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
