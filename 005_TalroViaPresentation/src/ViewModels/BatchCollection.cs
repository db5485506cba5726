using System.Collections.Specialized;

namespace TalroVia.Presentation.ViewModels;

/// <summary>An observable collection with bulk operations that raise one collection
/// notification for the whole batch.</summary>
/// <remarks>
///   Rows are added to the underlying list silently, and the count, the indexer and the
///   collection change are then raised once, instead of once per row.
/// </remarks>
public sealed class BatchCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    public BatchCollection()
    {
    }

    public BatchCollection(IEnumerable<T> rows) : base(rows)
    {
    }

    /// <summary>Adds the rows with one Add notification, or not at all if there are none.</summary>
    /// <remarks>
    ///   No-op on an empty batch, so a caller that holds nothing raises nothing.
    /// </remarks>
    public bool AppendAll(IEnumerable<T> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Throws if a handler of an earlier change is still running, as ObservableCollection's own
        // mutators do.
        CheckReentrancy();

        // Copied first so the rows are enumerated once and the event carries a stable list.
        List<T> batch = [.. rows];
        if (batch.Count == 0)
        {
            return false;
        }

        int start = Items.Count;
        foreach (T row in batch)
        {
            Items.Add(row);
        }

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the name bindings watch for indexer changes, raised because Items.Add
        // bypasses the base notifications.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, batch, start));
        return true;
    }

    /// <summary>Empties the collection and adds <paramref name="rows"/> in their place.</summary>
    /// <remarks>
    ///   It no-ops on an identical batch first: a replacement is a Reset, so writing the
    ///   same rows back would raise a notification for nothing.
    /// </remarks>
    public bool ReplaceAll(IEnumerable<T> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        CheckReentrancy();

        List<T> batch = [.. rows];
        // Diffing only applies when the lengths match; any change in count always takes the Reset
        // path below.
        if (batch.Count == Items.Count)
        {
            // Diffed, and while only a few rows changed, those rows are replaced one by
            // one. Past a fifth of the batch the one whole-list notification is the
            // cheaper answer.
            int changed = 0;
            for (int i = 0; i < batch.Count; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(Items[i], batch[i]))
                {
                    changed++;
                }
            }

            if (changed == 0)
            {
                return false;
            }

            // Example: 20 rows with 4 changed gives 20 <= 20, so four Replace notifications; 5
            // changed gives 25 > 20 and a single Reset.
            if (changed * 5 <= batch.Count)
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    if (!EqualityComparer<T>.Default.Equals(Items[i], batch[i]))
                    {
                        // Through the indexer, not Items, so each swap raises its own Replace
                        // notification.
                        this[i] = batch[i];
                    }
                }

                return true;
            }
        }

        Items.Clear();
        foreach (T row in batch)
        {
            Items.Add(row);
        }

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        return true;
    }
}
