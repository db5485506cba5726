using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// A list laid a page at a time, for data that can number in the thousands: thousands of delivery
/// notes must not become that many view-models, and the screens must not be scrolled through to find one.
/// </summary>
/// <remarks>
/// The whole set stays in memory as it was handed over, because the only work done on all of it is a
/// count and the swap of one page for another. Only the rows of the page on display are placed into
/// <see cref="Page"/>.
/// </remarks>
public sealed class PagedRows<T> : INotifyPropertyChanged
{
    /// <summary>Rows on one page.</summary>
    public const int PageSize = 25;

    private IReadOnlyList<T> all = [];
    private int pageIndex;

    /// <summary>The page the list displays, and the only rows a page of work ever touches.</summary>
    public BatchCollection<T> Page { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>How many rows there are in all, for saying <i>41–46 of 46</i>.</summary>
    public int TotalRows => all.Count;

    /// <summary>How many pages there are; zero when every row fits on a single page.</summary>
    public int PageCount => all.Count <= PageSize ? 0 : (all.Count + PageSize - 1) / PageSize;

    /// <summary>The page on display, zero-based.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Any index is clamped into range, so a pager can step past either end without an
            // error. With 46 rows it is held between 0 and 1.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // Setting the page already on display neither refills the page nor raises a change.
            if (clamped == pageIndex) return;

            pageIndex = clamped;
            Fill();
            Raise(nameof(PageIndex));
        }
    }

    /// <summary>
    /// Takes the whole result of a fresh query and shows its first page.
    /// </summary>
    /// <remarks>
    /// <paramref name="keepPage"/> keeps the current page, clamped to the new page count, for rows that
    /// are refreshed in the background rather than asked for.
    /// </remarks>
    public void Replace(IReadOnlyList<T> rows, bool keepPage = false)
    {
        ArgumentNullException.ThrowIfNull(rows);

        all = rows;
        // The index is set directly rather than through PageIndex, so Fill runs once below and
        // PageIndex is always raised, even when it has not changed.
        pageIndex = keepPage ? Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1)) : 0;
        Fill();

        // All three are raised because the row count, and so the page count, may have changed with
        // the new set.
        Raise(nameof(PageIndex));
        Raise(nameof(PageCount));
        Raise(nameof(TotalRows));
    }

    /// <summary>Drops everything, as closing the list does.</summary>
    public void Clear() => Replace([]);

    private void Fill()
    {
        // The slice is copied into a new list before the displayed page is swapped, so the page
        // never holds a live view over the stored set.
        KeptPageRefresh.Replace(Page, [.. all.Skip(pageIndex * PageSize).Take(PageSize)]);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
