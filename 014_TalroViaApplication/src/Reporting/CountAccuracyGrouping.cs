namespace TalroVia.Application.Reporting;

/// <summary>The four honest breakdowns of the same collection of counts.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockCounts)]
public enum CountAccuracyGrouping
{
    /// <summary>
    /// Values are fixed numbers, so a saved choice keeps its meaning if the list is reordered.
    /// </summary>
    Category = 1,
    Location = 2,
    Period = 3,
    Counter = 4,
}
