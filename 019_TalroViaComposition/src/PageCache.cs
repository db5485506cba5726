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

        // Moved to the end directly, not through RemoveAt, so the keep flag stays on for a page
        // still in use.
        this.entries.RemoveAt(index);
        this.entries.Add(entry);
        kept = entry;
        return true;
    }

    /// <summary>
    /// Files <paramref name="page"/> as the newest entry. A different page already filed for the same
    /// destination is removed first, and growing past capacity removes the least recently used entry.
    /// Filing turns the host's <i>keep</i> flag on.
    /// </summary>
    internal void Put(KeptPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        var index = IndexOf(page.Destination);
        if (index is not -1)
        {
            // Refiling the same page only refreshes its recency; going through RemoveAt would
            // clear the flag that is set again just below.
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

        // Set before adding, so the page's keep flag is on while the cache holds it; the loop may
        // then evict older entries, never this newest one.
        PageHost.SetKeep(page.Page, true);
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
        // Removal rather than filtering in place, so a page leaves its host and clears its keep flag.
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

    /// <summary>Drops everything, clearing each page's keep flag exactly as eviction does.</summary>
    internal void Clear()
    {
        // Walks backwards so removal does not shift the entries still to visit.
        for (var index = this.entries.Count - 1; index >= 0; index--)
        {
            RemoveAt(index);
        }
    }

    /// <summary>
    /// Empties the cache <i>without</i> clearing any page's keep flag and hands the pages to the caller,
    /// which decides their fate.
    /// </summary>
    internal IReadOnlyList<Control> Detach()
    {
        var pages = this.entries.Select(static entry => entry.Page).ToArray();
        // Cleared directly rather than through RemoveAt, so keep flags stay as they are for the
        // caller to handle.
        this.entries.Clear();
        return pages;
    }

    /// <summary>Removes the entry at <paramref name="index"/>, dropping its host's keep flag with it.</summary>
    private void RemoveAt(int index)
    {
        var page = this.entries[index].Page;
        this.entries.RemoveAt(index);
        // Cleared after leaving the list, so a page never sits in the cache with its flag off.
        PageHost.SetKeep(page, false);
    }

    /// <summary>The entry for <paramref name="destination"/>, or -1.</summary>
    private int IndexOf(NavigationDestination destination)
        => this.entries.FindIndex(entry => entry.Destination == destination);
}
