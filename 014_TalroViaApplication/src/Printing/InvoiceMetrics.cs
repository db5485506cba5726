using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// All the numbers that decide where every pixel of the printed invoice lands,
/// in one editable place.
/// </summary>
[EditionFeature(Feature.Receipts)]
public sealed record InvoiceMetrics
{
    /// <summary>
    /// Shared instance holding the default values; because the record is init-only, callers derive
    /// variants with a with-expression rather than changing this one.
    /// </summary>
    public static InvoiceMetrics Standard { get; } = new();

    /// <summary>
    /// Whether the heading items share a single line instead of being stacked.
    /// </summary>
    public bool OneLineHeading { get; init; }

    /// <summary>
    /// Title text size, with a default of 22 and the same units as the other measurements.
    /// </summary>
    public decimal TitleSize { get; init; } = 22;
    /// <summary>
    /// Height of the box reserved for the logo, 60 by default.
    /// </summary>
    public decimal LogoBoxHeight { get; init; } = 60;

    /// <summary>
    /// The gap between plain sections of the page.
    /// </summary>
    public decimal SectionGap { get; init; } = 16;

    /// <summary>
    /// Extra air between the two party groups.
    /// </summary>
    public decimal PartiesGap { get; init; } = 20;

    /// <summary>
    /// A table row is at least this tall.
    /// </summary>
    public decimal RowMinHeight { get; init; } = 24;

    /// <summary>
    /// Air between a row's text and its neighbours.
    /// </summary>
    public decimal RowPadding { get; init; } = 14;

    /// <summary>
    /// Where a regular table row's text sits vertically within the row.
    /// </summary>
    public decimal RowBaseline { get; init; } = 15.5m;

    /// <summary>
    /// The text size of the item rows.
    /// </summary>
    public decimal RowTextSize { get; init; } = 9.5m;

    /// <summary>
    /// The step between a wrapped row's lines.
    /// </summary>
    public decimal RowLineStep { get; init; } = 12;

    /// <summary>
    /// Height of the item table's header row, 22 by default, which is two less than RowMinHeight
    /// for regular rows.
    /// </summary>
    public decimal TableHeaderHeight { get; init; } = 22;

    /// <summary>
    /// One step between the totals lines.
    /// </summary>
    public decimal TotalsStep { get; init; } = 17;

    /// <summary>
    /// The gap below the totals.
    /// </summary>
    public decimal TotalsEndGap { get; init; } = 18;
}
