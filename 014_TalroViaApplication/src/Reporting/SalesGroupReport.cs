using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What <see cref="ISalesGroupReporter.Group"/> comes away with: one page of
/// sales figures, cut the way the caller asked, plus the whole set's totals so
/// the screen can say what has not been printed.
///
/// <para><b>Truncation is stated, not hidden.</b> <see cref="GroupsInWholeSet"/>
/// is the count of groups behind <see cref="Rows"/>; when the two differ the
/// period happened in more groups than fit and <see cref="Truncated"/> is true.
/// The <see cref="Total"/> is over the whole set.</para>
///
/// <para><b>An empty <see cref="Rows"/> is not an empty period.</b>
/// <see cref="NothingHappened"/> is the flag for that: "traded at a loss" and
/// "did not trade" drive different decisions on a till.</para>
///
/// <para><see cref="Period"/> is the round trip over every line the period
/// opened and closed, across groups.</para>
///
/// <para>Every money column shares <see cref="Currency"/>.</para>
/// </summary>
[EditionFeature(Feature.SalesReports)]
public readonly record struct SalesGroupReport(
    SalesSuiteVerdict Verdict,
    SalesGrouping Grouping,
    ReportRange Range,
    IReadOnlyList<SalesGroupRow> Rows,
    SalesGroupRow Total,
    SalesGroupRow Period,
    int GroupsInWholeSet,
    int LinesJoinedFromProduct,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency,
    CostAvailability CostStatus = CostAvailability.Withheld,
    int UnfoldedDays = 0,
    int UncostedMovements = 0,
    DateOnly? OpenBusinessDay = null,
    Money? ReturnsAgainstDebt = null,
    DateOnly? SnapshotFrom = null)
{
    /// <summary>The rows that were shipped. Never null.</summary>
    public IReadOnlyList<SalesGroupRow> Groups => Rows ?? Array.Empty<SalesGroupRow>();

    /// <summary>The grain of this report's rows.</summary>
    public SalesFigureGrain Grain => SalesGroupings.GrainOf(Grouping);

    /// <summary>True when <see cref="GroupsInWholeSet"/> exceeds the rows shipped.</summary>
    public bool Truncated => Groups.Count < GroupsInWholeSet;

    /// <summary>
    /// True when at least one line was joined to a current product — i.e. the
    /// grouping used today's catalogue for past sales.
    /// </summary>
    public bool GroupedFromTodaysCatalogue => LinesJoinedFromProduct > 0;

    /// <summary>
    /// True when the report ran and the whole set has no groups — nothing
    /// happened in the period. An empty page alone is not that.
    /// </summary>
    public bool NothingHappened => Verdict == SalesSuiteVerdict.Reported && GroupsInWholeSet == 0;

    // A report that did not happen.

    /// <summary>The report was asked something it could not decide before it read a byte.</summary>
    public static SalesGroupReport Refused(
        SalesSuiteVerdict verdict, SalesGrouping grouping, ReportRange range) =>
        new(verdict, grouping, range,
            Array.Empty<SalesGroupRow>(), default, default, 0, 0, default, default);
}
