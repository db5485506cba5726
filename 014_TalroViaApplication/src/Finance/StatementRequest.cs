using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

/// <summary>
/// What opening a statement carries: the range the view reads, an optional branch,
/// and the period to compare against.
/// </summary>
[EditionFeature(Feature.Accounting)]
public readonly record struct StatementRequest(
    Reporting.ReportRange Range,
    Guid? BranchUid = null,
    ComparisonPeriod Compare = ComparisonPeriod.None);
