namespace TalroVia.Application.Reporting;

/// <summary>
/// A tile a user may pin to their sign-in-time board (§57.4.6). The set is closed: the id travels in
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

    /// <summary>Today's sales less every kind of return (§52.3.4). Withheld when the view cannot be seen (§30.14, §40.7.4).</summary>
    TodaysProfit = 4,

    /// <summary>Net takings and what came back, for today's business date.</summary>
    TodaysSales = 5,

    /// <summary>Seven business days ending today (§51.5.1).</summary>
    SalesTrend = 6,

    /// <summary>The shelf read — low stock, out of stock, expiring stock (§57.6.2).</summary>
    Shelves = 7,
}
#pragma warning restore CA1040
