using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The rows of the permission list: <see cref="PermissionHeadingRow"/>s
/// in front of each division and <see cref="PermissionLineRow"/>s for the labels.</summary>
[EditionFeature(Feature.UserPermissionTree)]
public sealed class PermissionListRows : ObservableCollection<object>
{
    /// <summary>
    /// The indexer's property name as bindings listen for it; the brackets are part of the name.
    /// </summary>
    private const string IndexerName = "Item[]";

    /// <summary>Discards what's here and takes <paramref name="next"/> instead,
    /// announced as a single <i>Reset</i> rather than one change per row.</summary>
    internal void ReplaceAll(IReadOnlyList<object> next)
    {
        ArgumentNullException.ThrowIfNull(next);

        // Throws if a CollectionChanged handler is still running, so a handler can't swap the rows
        // out from under itself.
        CheckReentrancy();
        // Writing to Items directly raises no event per row; the three notices below stand in for
        // all of them.
        Items.Clear();
        foreach (object row in next)
        {
            Items.Add(row);
        }

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(IndexerName));
        // A Reset tells the list to read everything again, since no single added or removed row
        // describes the change.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
