using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What the stock the till has in hand is worth — the <b>stock valuation</b>
/// report.
///
/// <para>One row per <b>variant</b>, not per product: two sizes of a shirt are
/// two different things on the shelf. The category-level rollup over the
/// variants is <see cref="StockValueCategory"/>, in <see cref="Categories"/>.</para>
///
/// <para><b>Cost is not shown to every reporter.</b> <see cref="ShowsCost"/>
/// says whether the reporter sees it, and the screen branches on the flag
/// rather than reading the column.</para>
///
/// <para><b>Money is nullable.</b> A value that is missing is not the same
/// answer as zero.</para>
/// </summary>
[EditionFeature(Feature.InventoryCore)]
public readonly record struct StockValuationReport(
    IReadOnlyList<StockValuationRow> Positions,
    int MatchedRows,

    /// <summary>Stock at cost, across the whole report.</summary>
    Money? TotalCost,

    /// <summary>Stock at its retail price — "what you'd sell it all at",
    /// the owner's figure.</summary>
    Money? TotalRetail,

    /// <summary>Rows that hold stock but have no retail price on file.</summary>
    int RowsWithoutRetailPrice,

    /// <summary>The margin across the report.</summary>
    decimal? OverallMargin,

    /// <summary>False for a reporter who may not see the cost side.</summary>
    bool ShowsCost,

    bool ScanCeilingReached,
    DateOnly AsAtDay,
    bool Consolidated,

    /// <summary>False when the retail prices on the rows may no longer be
    /// the current ones.</summary>
    bool RetailPricesAreCurrent,

    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Positions can be null when the struct is default-constructed, so Rows falls back to an empty
    /// array; read Rows, not Positions, so counts and loops never meet null.
    /// </summary>
    public IReadOnlyList<StockValuationRow> Rows =>
        Positions ?? Array.Empty<StockValuationRow>();

    /// <summary>The category-level rollup of <see cref="Rows"/>, one
    /// <see cref="StockValueCategory"/> per group that holds stock.</summary>
    public IReadOnlyList<StockValueCategory> Categories { get; init; } =
        Array.Empty<StockValueCategory>();

    /// <summary>The distinct products held across <see cref="Rows"/>.</summary>
    public int ProductCount { get; init; }

    /// <summary>The profit on <see cref="TotalRetail"/>.</summary>
    public Money? TotalProfit { get; init; }

    /// <summary>True when more rows matched than the report holds — the screen
    /// says so rather than presenting a partial total as the whole.</summary>
    public bool IsTruncated => MatchedRows > Rows.Count;

    /// <summary>
    /// Tests MatchedRows, not Rows.Count: a report truncated to zero rows still had matches, so it
    /// is not empty. IsTruncated compares the same two counts, e.g. 500 matched with 200 held means
    /// truncated.
    /// </summary>
    public bool NothingHeld => MatchedRows == 0;
}
