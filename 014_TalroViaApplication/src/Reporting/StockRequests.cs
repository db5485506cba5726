using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>How much of the stock-on-hand study to return.</summary>
[EditionFeature(Feature.BasicReports)]
public readonly record struct InventoryReportRequest(
    ReportFilter Filter,
    int RowLimit)
{
    /// <summary>The most stock-on-hand rows a report returns before it truncates.</summary>
    public const int ShippedRowLimit = 200;

    /// <summary>A request over this filter at the shipped row limit.</summary>
    public static InventoryReportRequest For(ReportFilter filter) =>
        new(filter, ShippedRowLimit);

    /// <summary>A request over this range with no other constraint.</summary>
    public static InventoryReportRequest For(ReportRange range) =>
        new(ReportFilter.Unfiltered(range), ShippedRowLimit);

    /// <summary>The from/to range in play.</summary>
    public ReportRange Range => Filter.Range;

    /// <summary>
    /// The day stock is measured at — the end of the requested range.
    /// </summary>
    public DateOnly AsAtDay => Filter.Range.To;

    /// <summary>
    /// What a caller is given: the asked-for page, or the shipped ceiling when the limit is
    /// zero or negative. Never zero.
    /// </summary>
    public int Rows =>
        RowLimit <= 0 ? ShippedRowLimit : RowLimit;
}

/// <summary>
/// One stock position: how much of a product is held at a location.
/// <para>
/// A location is a store, a counter, a van or a warehouse, but it can also be a delivery in
/// transit; <see cref="LocationIsInTransit"/> is carried on the row so that question never has
/// to snap back to stock-location flags once a report is being drawn.
/// </para>
/// </summary>
[EditionFeature(Feature.BasicReports)]
public readonly record struct StockSummaryRow(
    Guid ProductUid,
    string ProductName,
    Guid LocationUid,
    string LocationName,
    bool LocationIsInTransit,
    Quantity OnHand,
    Quantity Expired,
    Money? Value)
{
    /// <summary>
    /// The product's category name; empty unless one is set.
    /// </summary>
    public string CategoryName { get; init; } = string.Empty;

    /// <summary>The category one level up, or the empty string alongside a top-level one.</summary>
    public string ParentCategoryName { get; init; } = string.Empty;

    /// <summary>
    /// The product's reorder level, or <see langword="null"/> when none is set.
    /// </summary>
    public Quantity? Minimum { get; init; }

    /// <summary>
    /// Where this position stands against its reorder level.
    /// <para>
    /// The definition every stock report states rather than recomputes — the shelf for it is
    /// <see cref="Replenishment.Classify"/> — so the grid and the shortage study it is read
    /// beside cannot drift apart on a reorder level set to its own boundary.
    /// </para>
    /// <para>
    /// Judged off <see cref="OnHand"/>, not off what is available: expired stock still counts
    /// against a product's minimum until somebody writes it off.
    /// </para>
    /// </summary>
    public StockShelfStatus Status
    {
        // Computed on every read from OnHand and Minimum, so changing either through a
        // with-expression changes the status with it.
        get
        {
            // Order matters here: the specified check guards the ScaledUnits read below, and the
            // sign check must run before Classify so negatives keep their own shelf.
            if (!OnHand.IsSpecified)
            {
                // An unspecified quantity has no number to judge, so it takes the neutral shelf
                // rather than Low or Out; Replenishment.Classify is never reached for it.
                return StockShelfStatus.InStock;
            }

            // Negative stock is checked before classification because StockCondition has no
            // reading for it; left to Classify, a count of -3 would land on Out or Low and lose
            // the BelowZero shelf.
            if (OnHand.ScaledUnits < 0)
            {
                return StockShelfStatus.BelowZero;
            }

            // Only OutOfStock and LowStock map to their own shelves; any other condition, including one added
            // to StockCondition later, falls through to InStock.
            return Replenishment.Classify(OnHand, Minimum) switch
            {
                StockCondition.OutOfStock => StockShelfStatus.OutOfStock,
                StockCondition.LowStock => StockShelfStatus.Low,
                _ => StockShelfStatus.InStock,
            };
        }
    }

    /// <summary>
    /// Stock that could still be promised before expiry bites: <see cref="OnHand"/> less
    /// <see cref="Expired"/>.
    /// <para>
    /// A derived figure rather than stored. Falls back to <see cref="OnHand"/> when either
    /// side is unspecified.
    /// </para>
    /// </summary>
    public Quantity Available =>
        OnHand.IsSpecified && Expired.IsSpecified ? OnHand - Expired : OnHand;
}

/// <summary>
/// The stock on hand at every location, and what the goods carry.
/// <para>
/// Value is held in the goods' own currency and is only summable across rows when they
/// share one; the report makes the same judgement the cash figures do rather than quietly
/// adding across currencies.
/// </para>
/// </summary>
[EditionFeature(Feature.BasicReports)]
public readonly record struct StockSummaryReport(
    IReadOnlyList<StockSummaryRow>? Positions,
    int MatchedRows,
    Money? TotalValue,
    bool ShowsValue,
    bool Consolidated,
    DateOnly AsAtDay,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>The rows returned, or an empty list when there are none.</summary>
    public IReadOnlyList<StockSummaryRow> Rows =>
        Positions ?? Array.Empty<StockSummaryRow>();

    /// <summary>
    /// How many distinct products the returned rows cover.
    /// </summary>
    public int ProductCount { get; init; }

    /// <summary>
    /// How many distinct locations the returned rows cover.
    /// </summary>
    public int LocationCount { get; init; }

    /// <summary>
    /// Whether more positions matched than the rows returned.
    /// </summary>
    public bool IsTruncated => MatchedRows > Rows.Count;

    /// <summary>
    /// Whether no positions were found — the report still carries the date it was taken at.
    /// </summary>
    public bool NothingHeld => MatchedRows == 0;
}

/// <summary>
/// A stock-on-hand study by reorder level: the low or out-of-stock positions.
/// </summary>
[EditionFeature(Feature.BasicReports)]
public readonly record struct StockLevelRequest(
    InventoryReportRequest Report,
    StockLevelScope Scope)
{
    /// <summary>A low stock-level study over this filter at the shipped row limit.</summary>
    public static StockLevelRequest Low(ReportFilter filter) =>
        new(InventoryReportRequest.For(filter), StockLevelScope.Low);

    /// <summary>An out-of-stock study over this filter at the shipped row limit.</summary>
    public static StockLevelRequest Out(ReportFilter filter) =>
        new(InventoryReportRequest.For(filter), StockLevelScope.Out);
}
