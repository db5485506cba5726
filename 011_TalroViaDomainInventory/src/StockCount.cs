using System.Collections.Immutable;
using TalroVia.Core.Editions; using TalroVia.Core.Monetary; using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// A physical stock count. It compares what each product was expected to hold at the snapshot (taken when the count
/// opened) with what was actually counted. Counted lines may be empty (no count yet) while a count is open; finishing
/// produces the stock adjustment that corrects inventory. An uncounted line either keeps its stock or, when
/// <see cref="UncountedToZero"/> is set, is treated as counted at zero.
/// </summary>
[EditionFeature(Feature.PriceLabels)]
public sealed record StockCount(
    Guid Uid,
    string DocumentNumber,
    string Name,
    Guid LocationUid,
    StockCountStatus Status,
    bool UncountedToZero,
    Guid? AdjustmentUid,
    IReadOnlyList<StockCountLine> Lines,
    DateOnly BusinessDay)
{
    /// <summary>The full sheet (the document keeps it even before every product is counted).</summary>
    public IReadOnlyList<StockCountLine> Sheet => Lines ?? [];

    /// <summary>True while the count has not been finished.</summary>
    public bool IsOpen => Status is StockCountStatus.Draft or StockCountStatus.InProgress
        or StockCountStatus.Counted or StockCountStatus.Reviewed;

    /// <summary>True while the count accepts readings.</summary>
    public bool AcceptsReadings => Status == StockCountStatus.InProgress;

    /// <summary>How many sheet lines have a counted quantity recorded.</summary>
    public int CountedLines => Sheet.Count(line => line.Counted is not null);

    /// <summary>Lines that physically differ from what was expected, ordered by value difference (largest loss first),
    /// then by product name.</summary>
    public IReadOnlyList<StockCountLine> Differences(Currency currency) =>
        [.. Sheet.Where(line => !line.DifferenceFor(this.UncountedToZero).IsZero)
            .OrderBy(line => line.DifferenceValue(this.UncountedToZero, currency).ScaledUnits)
            .ThenBy(line => line.ProductName, StringComparer.Ordinal)];

    /// <summary>Net physical value: the sum of every line's value difference.</summary>
    public Money NetValue(Currency currency) =>
        Sheet.Aggregate(Money.Zero(currency), (running, line) => running + line.DifferenceValue(this.UncountedToZero, currency));
}

/// <summary>One line of a count sheet. <see cref="Counted"/> is absent while the line has not been counted.
/// <see cref="AppliedDeltaFor"/> is what the finished count writes into inventory for this line: for a counted line, the
/// physical difference minus everything that moved while the count was open, so nothing that moved — a sale, a delivery,
/// a return — is silently undone; only the unexplained difference is corrected. An absent category means the line's
/// product has none.</summary>
[EditionFeature(Feature.PriceLabels)]
public sealed record StockCountLine(
    Guid Uid,
    Guid ProductUid,
    string ProductName,
    Quantity Expected,
    Quantity? Counted,
    Money? UnitCost,
    DateTimeOffset SnapshotAt,
    DateTimeOffset? CountedAt,
    Guid? BatchUid = null,
    string BatchLabel = "",
    string Section = "",
    Guid? CategoryUid = null,
    string CategoryName = "")
{
    /// <summary>The raw physical delta, in base units: counted - expected, or - expected when the line is not counted and
    /// uncounted lines are treated as zero.</summary>
    public Quantity DifferenceFor(bool uncountedToZero) => this.Counted is { } found
        ? found.ToBase() - this.Expected.ToBase()
        : uncountedToZero ? Quantity.Zero(this.Expected.Unit) - this.Expected.ToBase() : Quantity.Zero(this.Expected.Unit);

    /// <summary>The inventory delta the finished count writes for this line, in base units: for a counted line
    /// <see cref="DifferenceFor"/> minus the movement already reflected in inventory. An uncounted line that kept its stock
    /// has nothing applied; an uncounted line treated as zero applies exactly the correction that stock needs toward zero,
    /// the movement included.</summary>
    public Quantity AppliedDeltaFor(bool uncountedToZero, Quantity movementInWindow) =>
        this.Counted is null && !uncountedToZero
            ? this.DifferenceFor(uncountedToZero)
            : this.DifferenceFor(uncountedToZero) - movementInWindow.ToBase();

    /// <summary>The same unexplained difference in base units.</summary>
    public Quantity UnexplainedFor(bool uncountedToZero, Quantity movementInWindow) =>
        this.AppliedDeltaFor(uncountedToZero, movementInWindow);

    /// <summary>Value difference: difference quantity times unit cost (zero when there is no unit cost).</summary>
    public Money DifferenceValue(bool uncountedToZero, Currency currency) => this.UnitCost is { } cost
        ? cost.Multiply(this.DifferenceFor(uncountedToZero).ToDecimal(), RoundingMode.HalfAwayFromZero)
        : Money.Zero(currency);
}
