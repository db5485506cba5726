using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>The stock-level read: every shelf's (product, location) footing, condition, net sold and cover.</summary>
[EditionFeature(Feature.InventoryReporting)]
public readonly record struct StockLevelReport(
    IReadOnlyList<StockLevelRow> Shelves,
    StockLevelScope Scope,
    int MatchedRows,
    int MinimumsConfigured,
    bool ScanCeilingReached,
    int TrailingDays,
    DateOnly AsAtDay,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// A default-constructed report has a null Shelves list; this falls back to an empty list so
    /// callers can enumerate and count without a null check.
    /// </summary>
    public IReadOnlyList<StockLevelRow> Rows => Shelves ?? Array.Empty<StockLevelRow>();

    /// <summary>
    /// True when more rows matched than were returned, for example 500 matched against 200 rows
    /// held.
    /// </summary>
    public bool IsTruncated => MatchedRows > Rows.Count;

    /// <summary>
    /// Nothing on the <em>filtered</em> set matched — the calm zero state of the request the caller
    /// built, distinct from <see cref="NothingHasAMinimum"/>.
    /// </summary>
    public bool NothingMatched => MatchedRows == 0;

    /// <summary>
    /// No product carries a shelf minimum, so the report has no evidence about minimums at all.
    /// </summary>
    public bool NothingHasAMinimum => MinimumsConfigured == 0;
}
