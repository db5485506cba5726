using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The window and the grouping of one report.
/// </summary>
[EditionFeature(Feature.InventoryManagement)]
public readonly record struct CountAccuracyRequest(
    ReportRange Range,
    CountAccuracyGrouping Grouping,
    Guid? LocationUid = null);

/// <summary>
/// One group of variances: a counter, a product, or a period.
/// </summary>
[EditionFeature(Feature.InventoryManagement)]
public readonly record struct CountAccuracyGroup(
    Guid? SubjectUid,
    string? SubjectName,
    DateOnly? Period,
    int Counts,
    int Lines,
    long SnapshotScaledUnits,
    long ShrinkageScaledUnits,
    Money? SnapshotValue,
    Money? ShrinkageValue,
    decimal ShrinkageRate)
{
    /// <summary>
    /// Whether this group recorded no shrinkage at all.
    /// </summary>
    public bool FoundNothing => ShrinkageScaledUnits == 0;

    /// <summary>
    /// Whether the subject carries a name to show.
    /// </summary>
    public bool IsNamed => !string.IsNullOrEmpty(SubjectName);
}

/// <summary>
/// Where a period is measured from.
/// </summary>
[EditionFeature(Feature.InventoryManagement)]
public static class CountAccuracyPeriods
{
    /// <summary>
    /// The range a period of the given shape covers, measured back from today.
    /// </summary>
    /// <remarks>
    /// The current month reports the month so far.
    /// </remarks>
    public static ReportRange Of(CountAccuracyPeriod period, DateOnly today) => period switch
    {
        CountAccuracyPeriod.ThisMonth => new ReportRange(new DateOnly(today.Year, today.Month, 1), today),
        CountAccuracyPeriod.ThreeMonths => new ReportRange(StartOfMonthsBack(today, 2), today),
        CountAccuracyPeriod.SixMonths => new ReportRange(StartOfMonthsBack(today, 5), today),
        CountAccuracyPeriod.TwelveMonths => new ReportRange(StartOfMonthsBack(today, 11), today),
        _ => new ReportRange(StartOfMonthsBack(today, 5), today),
    };

    /// <summary>
    /// Steps back whole months from the first of the current month, so the range covers full
    /// earlier months plus this month so far.
    /// </summary>
    private static DateOnly StartOfMonthsBack(DateOnly today, int months)
    {
        // Anchoring on day one avoids AddMonths clamping a day 31 into a shorter month and
        // shifting the start.
        var start = new DateOnly(today.Year, today.Month, 1);
        // Three months from 15 May with months 2 gives 1 March, covering March, April and May to
        // date.
        return start.AddMonths(-months);
    }
}
