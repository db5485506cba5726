using System.Globalization;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>The grid's own words: chips, export labels, ordering and resizing names. Built once per view and
/// translated when resolved.</summary>
public sealed record TableChromeText(string ExportPdf, string ExportExcel, string ExportCsv, string ExportGroup,
    string SelectPage, string SelectAll, string Deselect, string SelectionGroup,
    Func<int, string> SelectedCount,
    string PagerPrevious, string PagerNext,
    string SortedAscending, string SortedDescending, string Sortable,
    Func<string, string> ResizeColumn,
    Func<int, int, int, string> PagerCaption)
{
    /// <summary>One instance for a view, counted through its formatter.</summary>
    public static TableChromeText From(ILocaliser localiser, IValueFormatter formatter)
    {
        // Both are captured by the count, resize and caption delegates, so a null here would
        // otherwise surface only later, when the grid first asks for that text.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // Fixed strings are resolved once, here; the three delegates resolve on every call so the
        // count, column or range they carry is filled into the translation each time.
        return new TableChromeText(
            localiser.Text(TableStringKeys.ExportPdf), localiser.Text(TableStringKeys.ExportExcel),
            localiser.Text(TableStringKeys.ExportCsv), localiser.Text(TableStringKeys.ExportGroup),
            localiser.Text(TableStringKeys.SelectionPage), localiser.Text(TableStringKeys.SelectionAll),
            localiser.Text(TableStringKeys.SelectionNone), localiser.Text(TableStringKeys.SelectionGroup),
            count => localiser.Text(TableStringKeys.SelectionCount,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(count) }),
            localiser.Text(TableStringKeys.PagerPrevious), localiser.Text(TableStringKeys.PagerNext),
            localiser.Text(TableStringKeys.SortedAscending), localiser.Text(TableStringKeys.SortedDescending),
            localiser.Text(TableStringKeys.Sortable),
            column => localiser.Text(TableStringKeys.ResizeColumn,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["column"] = column }),
            (from, to, total) => localiser.Text(TableStringKeys.PagerCaption,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["from"] = formatter.Count(from), ["to"] = formatter.Count(to), ["total"] = formatter.Count(total),
                }));
    }

    /// <summary>The export sheet's footer line (‘Page 1 of 47’), evaluated per page as the document is written.</summary>
    public static Func<int, int, string> PageFooter(ILocaliser localiser)
    {
        // The returned delegate outlives this call, so a null localiser is refused now rather than
        // on the first page written.
        ArgumentNullException.ThrowIfNull(localiser);
        // Page numbers go through the invariant culture, not the view's formatter, so a two-page
        // sheet always reads as 1 and 2 whatever the formatter does with counts.
        return (page, pages) => localiser.Text(TableStringKeys.ExportPageOf,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["page"] = page.ToString(CultureInfo.InvariantCulture),
                ["pages"] = pages.ToString(CultureInfo.InvariantCulture),
            });
    }
}
