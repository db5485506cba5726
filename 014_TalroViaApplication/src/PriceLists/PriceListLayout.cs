using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>The row layout of a price list — a pure set of functions. It never renders a value and never
/// renders a word; a word arrives as a literal already in the text.</summary>
[EditionFeature(Feature.Core)]
public static class PriceListLayout
{
    /// <summary>How many rows one column of a page holds.</summary>
    public const int RowsPerColumn = 60;

    /// <summary>Two columns per page.</summary>
    public const int ColumnsPerPage = 2;

    /// <summary>Lay the items out into pages.</summary>
    public static PriceListDocument Build(
        IReadOnlyList<PriceListItem> items,
        bool byCategory,
        PriceListHeader header,
        string pageOf)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(pageOf);

        // Each page is two columns of rows; each column is a list of rows.
        var pagesRaw = new List<List<List<PriceListRow>>>();
        // One page with one empty column exists from the start, so an empty item list still yields
        // a single page whose footer reads page 1 of 1.
        var column = new List<PriceListRow>();
        var page = new List<List<PriceListRow>> { column };
        pagesRaw.Add(page);

        var used = 0;                 // rows used in the current column
        // This changes only when a heading is printed, so a category that runs on past a column
        // break gets no repeated heading.
        string? lastHeading = null;

        foreach (var item in items)
        {
            // A heading takes two rows: its own line and the gap above it.
            var needsHeading = byCategory && item.Heading.Length > 0
                && !string.Equals(item.Heading, lastHeading, StringComparison.Ordinal);
            // A heading is counted together with its first line (3 rows), so a column break never
            // leaves a heading alone at the bottom of a column.
            var need = 1 + (needsHeading ? 2 : 0);

            // A row that will not fit starts a new thing to put it in: the second column of the same
            // page, or a page of its own.
            if (used + need > RowsPerColumn)
            {
                used = 0;
                // A full column moves on to the page's second column; only when both are full does
                // a new page begin.
                if (page.Count == ColumnsPerPage)
                {
                    page = [[]];
                    pagesRaw.Add(page);
                }
                else
                    page.Add([]);
            }

            // This is read again after a possible break, because the break may have added a new
            // column.
            column = page[^1];
            if (needsHeading)
            {
                column.Add(new PriceListHeading(item.Heading));
                used += 2;
                lastHeading = item.Heading;
            }

            column.Add(new PriceListLine(item.ProductUid, item.Name, item.Price, item.Unit));
            used++;
        }

        // The page total is known only after every item is placed, which is why footers are filled
        // in this second pass.
        var total = pagesRaw.Count;
        var pages = new List<PriceListPage>(total);
        for (var i = 0; i < total; i++)
        {
            var number = i + 1;
            pages.Add(new PriceListPage(
                number,
                [.. pagesRaw[i].Select(column => (IReadOnlyList<PriceListRow>)column)],
                pageOf
                    .Replace("{page}", number.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)));
        }

        return new PriceListDocument(
            header.ShopName, header.Title, header.Note, header.DateLine, pages, items.Count);
    }
}
