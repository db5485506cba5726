namespace TalroVia.Application.Reporting;

/// <summary>Whole calendar months of the locale's own calendar — never a day arithmetic.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockCounts)]
public enum CountAccuracyPeriod
{
    /// <summary>
    /// Each period counts whole calendar months back, not a number of days.
    /// </summary>
    ThisMonth = 1,
    ThreeMonths = 2,
    SixMonths = 3,
    TwelveMonths = 4,
}
