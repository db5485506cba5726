/*
 * Observable row list whose ReplaceAll swaps all contents in one step. It writes to the inner
 * Items list directly, so no per-row events fire.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace TalroVia.Presentation.ViewModels;

public sealed class ShortcutRowCollection
    : System.Collections.ObjectModel.ObservableCollection<ShortcutEditRowViewModel>
{
    /// <summary>
    /// Indexer property name that bindings watch for item changes.
    /// </summary>
    private const string IndexerName = "Item[]";

    // Swaps everything in one step: one Reset notification, no per-item churn.
    internal void ReplaceAll(IReadOnlyList<ShortcutEditRowViewModel> next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Throws if another CollectionChanged handler is still running.
        CheckReentrancy();
        Items.Clear();
        foreach (var row in next) Items.Add(row);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }
}
