namespace TalroVia.Application.Reporting;

/// <summary>How a request for <see cref="CountAccuracyReport" /> was answered.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockCounts)]
public enum CountAccuracyVerdict
{
    /// <summary>A true report, with a stated basis and grain.</summary>
    Reported = 1,

    /// <summary>The request came from the act of doing a count; none of that data was read.</summary>
    StaffPerformanceRefused = 2,
}
