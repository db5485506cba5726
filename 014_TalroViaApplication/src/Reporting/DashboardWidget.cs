namespace TalroVia.Application.Reporting;

/// <summary>
/// A tile a user may pin to their sign-in-time board. The set is closed: the id travels in
/// text to the store and back, and every reader of a saved arrangement needs the same roster.
/// Each tile is a read of the data the report family also reads.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum DashboardWidget
{
    /// <summary>Reserved for "no id" at the seam; a board is never arranged of this value.</summary>
    None = 0,

    /// <summary>Money by kind, per register, for today's business date.</summary>
    Cash = 1,

    /// <summary>Stock on hand, valued at each product's own rule.</summary>
    StockValue = 2,

    /// <summary>What customers owe.</summary>
    Receivables = 3,

    /// <summary>Today's sales less every kind of return. Withheld when the view cannot be seen.</summary>
    TodaysProfit = 4,

    /// <summary>Net takings and what came back, for today's business date.</summary>
    TodaysSales = 5,

    /// <summary>Seven business days ending today.</summary>
    SalesTrend = 6,

    /// <summary>The shelf read — low stock, out of stock, expiring stock.</summary>
    Shelves = 7,
}
#pragma warning restore CA1040
