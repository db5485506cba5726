using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The closed set of dimensions a generic sales summary can be opened by.
///
/// <para>Three dimensions are <b>line</b> dimensions — a product, its category or its
/// brand all come off the same sale lines, so one line grain serves all three rather
/// than three near-copies of the same maths.</para>
/// </summary>
[EditionFeature(Feature.POS)]
public static class SalesGroupings
{
    /// <summary>Which sale figure a dimension's values are counted from.</summary>
    public static SalesFigureGrain GrainOf(SalesGrouping grouping) => grouping switch
    {
        SalesGrouping.Product or SalesGrouping.Category or SalesGrouping.Brand
            => SalesFigureGrain.Line,
        SalesGrouping.PaymentMethod => SalesFigureGrain.Tender,
        SalesGrouping.Customer
            or SalesGrouping.Cashier
            or SalesGrouping.SaleType
            or SalesGrouping.Day
            or SalesGrouping.Week
            or SalesGrouping.Month
            or SalesGrouping.Quarter
            or SalesGrouping.Year
            or SalesGrouping.HourOfDay
            or SalesGrouping.DayOfWeek
            => SalesFigureGrain.Document,
        _ => throw new ArgumentOutOfRangeException(nameof(grouping)),
    };

    /// <summary>
    /// The date a date dimension's ordinal begins at, or <c>null</c> for a
    /// dimension that is not one.
    ///
    /// <para>The inverse of what the query does to bucket a date — a consumer chasing
    /// a row through to the sales behind it needs the period back as a date.</para>
    /// </summary>
    public static DateOnly? PeriodStart(SalesGrouping grouping, long ordinal) => grouping switch
    {
        SalesGrouping.Day or SalesGrouping.Week => DateOnly.FromDayNumber((int)ordinal),
        SalesGrouping.Month => new DateOnly((int)(ordinal / 12), (int)(ordinal % 12) + 1, 1),
        SalesGrouping.Quarter => new DateOnly((int)(ordinal / 4), (int)(ordinal % 4) * 3 + 1, 1),
        SalesGrouping.Year => new DateOnly((int)ordinal, 1, 1),
        _ => null,
    };

    /// <summary>
    /// The dimension a catalogued report is opened by, or <c>null</c> when it is not
    /// one of these summaries.
    ///
    /// <para>A consumer holding a report has what it needs to open the summary behind
    /// it, with the report's own period already applied.</para>
    /// </summary>
    public static SalesGrouping? Opens(ReportId id) => id.Value switch
    {
        "rpt-sal-001" => SalesGrouping.Day,
        "rpt-sal-002" => SalesGrouping.Month,
        "rpt-sal-004" => SalesGrouping.Product,
        "rpt-sal-005" => SalesGrouping.Category,
        "rpt-sal-006" => SalesGrouping.Customer,
        "rpt-sal-007" => SalesGrouping.Cashier,
        "rpt-sal-009" => SalesGrouping.PaymentMethod,
        "rpt-sal-013" => SalesGrouping.HourOfDay,
        "rpt-sal-014" => SalesGrouping.SaleType,
        "rpt-sal-018" => SalesGrouping.Product,
        _ => null,
    };
}

/// <summary>
/// One group of a sales summary.
///
/// <para>A sale value the transaction will not produce — a cost when a line was
/// never costed, a margin when the group has no sales — is a <c>null</c> rather than
/// a figure: the summary reports a figure it can guarantee and says nothing about
/// one it cannot, which is the contract every summary here holds.</para>
/// </summary>
[EditionFeature(Feature.POS)]
public readonly record struct SalesGroupRow(
    Guid KeyUid,
    string Label,
    long Ordinal,
    int Transactions,
    Quantity Quantity,
    Money Gross,
    Money Discounts,
    Money Taxable,
    Money Tax,
    Money Net,
    Money? Returns,
    Money? Cost,
    int Items = 0,
    string Code = "",
    // What the returns in the group took back, so a consumer can net a quantity and a
    // cost to what survived rather than to what was sold.
    Quantity ReturnedQuantity = default,
    Money? ReturnedTaxable = null,
    Money? ReturnedCost = null)
{
    /// <summary>What the group sold, net of what it gave back across the period.</summary>
    public Quantity NetQuantity => Quantity.IsSpecified && ReturnedQuantity.IsSpecified
        ? Quantity.FromScaledUnits(
            checked(Quantity.ScaledUnits - ReturnedQuantity.ScaledUnits), Quantity.Unit)
        : Quantity;

    /// <summary>The value the group sold at, net of what came back.</summary>
    public Money NetTaxable => ReturnedTaxable is { } returned ? Taxable - returned : Taxable;

    /// <summary>What the group still cost, net of what the returns restored.</summary>
    public Money? NetCost => Cost is { } cost
        ? ReturnedTaxable is null
            ? cost
            : ReturnedCost is { } returnedCost ? cost - returnedCost : null
        : null;

    /// <summary>
    /// What the group made over its cost, net of what its returns gave back.
    ///
    /// <para>Only where the whole group was sold with a known cost and returned from
    /// one too — a gross margin stated across cost that was never entered would be a
    /// figure the software invented.</para>
    /// </summary>
    public Money? NetGrossProfit => NetCost is { } cost ? NetTaxable - cost : null;

    /// <summary>
    /// What the group kept of what it sold, at the price the sales were made.
    ///
    /// <para>Taken at the <em>sale</em> price and not the price now asked, so a
    /// change in the book afterwards does not rewrite what happened.</para>
    /// </summary>
    public Money NetOfReturns => Returns is { } returns ? Net - returns : Net;

    /// <summary>
    /// What a transaction in this group came to on average.
    ///
    /// <para>Zero where there were none — a ratio needs a denominator, and an empty
    /// group has none to give.</para>
    /// </summary>
    public Money AverageNetSale =>
        Transactions == 0 ? Money.Zero(Net.Currency) : NetOfReturns.Divide(Transactions);

    /// <summary>
    /// What the group made over what it cost, in its own currency.
    ///
    /// <para>Derived from the two figures rather than stored, so it cannot disagree
    /// with them — and left absent where no cost is known.</para>
    /// </summary>
    public Money? GrossProfit => Cost is { } cost ? Taxable - cost : null;

    /// <summary>
    /// Gross profit as a whole percentage of what was sold, carrying the partial
    /// part of a percent.
    ///
    /// <para>Absent where the group has no profit to state or nothing was sold — a
    /// ratio needs a denominator, and an empty group has none to give.</para>
    /// </summary>
    public decimal? MarginPercent =>
        GrossProfit is { } profit && Taxable.ScaledUnits != 0
            ? profit.ScaledUnits * 100m / Taxable.ScaledUnits
            : null;

    /// <summary>What a transaction in this group came to on average.</summary>
    public Money AverageTransaction =>
        Transactions == 0 ? Money.Zero(Net.Currency) : Net.Divide(Transactions);
}
