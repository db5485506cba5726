using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One finished report, as a surface consumes it: its shape, what it was filtered by, and its rows.
/// </summary>
/// <remarks>
/// Named for what it says, their original notation is carried as a synonym — that <c>Headings</c> is <c>Columns</c>,
/// <c>Body</c> is <c>Rows</c>, <c>Coverage</c> is <c>Filters</c> and <c>Warnings</c> is <c>Notices</c> — each never
/// null.
/// </remarks>
[EditionFeature(Feature.Reporting)]
public sealed record ReportSheet(
    string Title, string FileStem, IReadOnlyList<string> Filters, DateTimeOffset GeneratedAt, string GeneratedAtText,
    IReadOnlyList<ReportColumn> Columns, IReadOnlyList<ReportRow> Rows, IReadOnlyList<string> Notices)
{
    /// <summary>The column row, named for how the screen uses it.</summary>
    public IReadOnlyList<ReportColumn> Headings => Columns ?? Array.Empty<ReportColumn>();

    /// <summary>The rows, named for how the screen uses them.</summary>
    public IReadOnlyList<ReportRow> Body => Rows ?? Array.Empty<ReportRow>();

    /// <summary>The period and filters the figures are scoped to, as the producer says them.</summary>
    public IReadOnlyList<string> Coverage => Filters ?? Array.Empty<string>();

    /// <summary>The producer's own advisories — a partial scope, an approximate figure.</summary>
    public IReadOnlyList<string> Warnings => Notices ?? Array.Empty<string>();

    /// <summary>The totals row, kept apart from the body; <c>null</c> when the producer gave none.</summary>
    public ReportRow? Totals { get; init; }

    /// <summary>
    /// The figures the report is about, with the comparison each was set against and the meaning of the bar.
    /// </summary>
    public IReadOnlyList<ReportTile> Tiles { get => tiles ?? Array.Empty<ReportTile>(); init => tiles = value; }

    /// <summary>
    /// Backs Tiles so an init with null, or no init at all, still reads as an empty list rather
    /// than null.
    /// </summary>
    private readonly IReadOnlyList<ReportTile>? tiles;

    /// <summary>
    /// How many detail rows the producer found behind this sheet, when it says; this may be more than
    /// <see cref="Body"/> holds.
    /// </summary>
    public int? RowsFound { get; init; }

    /// <summary>Whether the sheet has no rows.</summary>
    public bool IsEmpty => Body.Count == 0;
}
