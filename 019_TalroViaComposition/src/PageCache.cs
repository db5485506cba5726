using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// A bounded LRU of built pages, one per destination, each valid only for the owner it was composed for.
/// </summary>
internal sealed class PageCache
{
    /// <summary>The most entries kept at once.</summary>
    internal const int Capacity = 8;

    /// <summary>One per destination, most recently used last.</summary>
    private readonly List<KeptPage> entries = new(Capacity + 1);

    /// <summary>The entries kept.</summary>
    internal int Count => this.entries.Count;

    /// <summary>
    /// A kept page for <paramref name="destination"/>, provided it was composed for <paramref name="now"/>.
    ///
    /// <para>A stale entry is <i>removed</i> here, so a hit never returns a page composed for another
    /// owner and a stale page does not keep occupying a slot; the caller then builds.</para>
    /// </summary>
    internal bool TryGet(NavigationDestination destination, PageOwner now, [NotNullWhen(true)] out KeptPage? kept)
    {
        // At most one entry per destination exists, as Put removes any earlier one.
        var index = IndexOf(destination);
        if (index < 0)
        {
            kept = null;
            return false;
        }

        var entry = this.entries[index];
        // A mismatch on any part of the owner evicts the entry now rather than leaving it to age
        // out.
        if (!entry.Owner.Matches(now))
        {
            RemoveAt(index);
            kept = null;
            return false;
        }

        // Moved to the end, so the page in use becomes the most recent.
        this.entries.RemoveAt(index);
        this.entries.Add(entry);
        kept = entry;
        return true;
    }

    /// <summary>
    /// Files <paramref name="page"/> as the newest entry. A different page already filed for the same
    /// destination is removed first, and growing past capacity removes the least recently used entry.
    /// </summary>
    internal void Put(KeptPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        var index = IndexOf(page.Destination);
        if (index is not -1)
        {
            // Refiling the same page only refreshes its recency.
            if (ReferenceEquals(this.entries[index].Page, page.Page))
            {
                this.entries.RemoveAt(index);
            }
            else
            {
                // Never strand a live predecessor with nobody holding a handle to it.
                RemoveAt(index);
            }
        }

        // The loop below may evict older entries, never this newest one.
        this.entries.Add(page);

        // Capacity is 8; a ninth entry evicts index 0, the least recently used.
        while (this.entries.Count > Capacity)
        {
            RemoveAt(0);
        }
    }

    /// <summary>Removes <paramref name="destination"/>'s entry; a no-op for anything not kept.</summary>
    internal void Forget(NavigationDestination destination)
    {
        var index = IndexOf(destination);
        if (index >= 0)
        {
            RemoveAt(index);
        }
    }

    /// <summary>
    /// Removes every entry that does not match <paramref name="now"/>. Pass null to drop every entry.
    /// </summary>
    internal void Prune(PageOwner? now)
    {
        // Walks backwards so removal does not shift the entries still to visit.
        for (var index = this.entries.Count - 1; index >= 0; index--)
        {
            // A null owner matches nothing, so every entry is removed.
            if (now is { } owner && this.entries[index].Owner.Matches(owner))
            {
                continue;
            }

            RemoveAt(index);
        }
    }

    /// <summary>Drops everything, exactly as eviction does.</summary>
    internal void Clear()
    {
        // Walks backwards so removal does not shift the entries still to visit.
        for (var index = this.entries.Count - 1; index >= 0; index--)
        {
            RemoveAt(index);
        }
    }

    /// <summary>
    /// Empties the cache and hands the pages to the caller, which decides their fate.
    /// </summary>
    internal IReadOnlyList<Control> Detach()
    {
        var pages = this.entries.Select(static entry => entry.Page).ToArray();
        this.entries.Clear();
        return pages;
    }

    /// <summary>Removes the entry at <paramref name="index"/>.</summary>
    private void RemoveAt(int index)
    {
        this.entries.RemoveAt(index);
    }

    /// <summary>The entry for <paramref name="destination"/>, or -1.</summary>
    private int IndexOf(NavigationDestination destination)
        => this.entries.FindIndex(entry => entry.Destination == destination);
}
