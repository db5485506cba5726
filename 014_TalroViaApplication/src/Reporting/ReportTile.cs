using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One comparison cell: a label, the figure, and — when the producer paid for it — the figure it is set against and the
/// bar that says whether it is better.
/// </summary>
/// <remarks>
/// A producer that has no basis to offer leaves <see cref="Previous"/> null, and the consumer draws no bar rather than
/// a false one against zero.
/// </remarks>
[EditionFeature(Feature.Reporting)]
public readonly record struct ReportTile(
    string Label, string Text, decimal? Number = null,
    ReportCellKind Kind = ReportCellKind.Text, decimal? Previous = null, bool UpIsGood = true)
{
    /// <summary>This figure minus the one it is set against, when both are there to be set.</summary>
    public decimal? Change => Number is { } a && Previous is { } b ? a - b : null;

    /// <summary>A caption that says what this cell means; <c>null</c> when the producer gave none.</summary>
    public string? Caption { get; init; }
}
