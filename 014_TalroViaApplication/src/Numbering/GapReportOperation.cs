using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;

namespace TalroVia.Application.Numbering;

/// <summary>
/// A read-only request for the numbering gaps a period has left behind
/// -- a skipped or missing number that has to be
/// explained before a document type can be certified.
/// </summary>
public sealed record GapReportRequest(
    Guid SeriesUid,
    DateTimeOffset Instant,
    BusinessDayCalendar Calendar);

/// <summary>
/// The result of a gap report: the explained report and, when the series
/// could not be built, the fault. Exactly one of the two is meaningful.
/// </summary>
public sealed record GapReportOutcome(
    NumberingGapReport? Report,
    NumberingSeriesFault Fault);

/// <summary>
/// The guarded use case that reports the numbering gaps a period has left
/// behind. Like the series query it is read-only and
/// forbiddable by policy: an environment where gaps are not a concern
/// revokes the right from the relevant role.
/// </summary>
/// <param name="series">The series the period belongs to.</param>
/// <param name="occupancy">The occupancy store the period's numbers are scanned from.</param>
/// <param name="audit">The tamper-evident audit writer the base drafts through.</param>
/// <param name="branchUid">The branch this operation's context belongs to.</param>
/// <param name="registerUid">The register, when the surface has one.</param>
public sealed class GapReportOperation(
    INumberingSeriesStore series,
    INumberingOccupancyStore occupancy,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<GapReportRequest, GapReportOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// A null store fails construction at once, so ExecuteAsync never has to guard against it.
    /// </summary>
    private readonly INumberingSeriesStore _series = series
        ?? throw new ArgumentNullException(nameof(series));
    private readonly INumberingOccupancyStore _occupancy = occupancy
        ?? throw new ArgumentNullException(nameof(occupancy));

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission { get; } = Permissions.SettingsNumbering;

    /// <inheritdoc/>
    protected override Security.OriginationClass Originates => Security.OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <inheritdoc/>
    protected override Task<GapReportOutcome> ExecuteAsync(
        UserActor actor,
        GapReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The request names a series by uid; branch and register scope are not rechecked here
        // against this operation's context.
        var definition = _series.Find(request.SeriesUid);

        if (definition is null)
        {
            // An unknown uid is an answer to the caller, not an exception, and carries no report.
            return Task.FromResult(new GapReportOutcome(null, NumberingSeriesFault.UnknownSeries));
        }

        // Rebuilding through TryBuild holds the report to the same definition of a valid series as
        // numbering itself, so a definition that could not number cannot be reported on either.
        if (!definition.TryBuild(out var built, out var fault))
        {
            return Task.FromResult(new GapReportOutcome(null, fault));
        }

        // The period comes from the series' own reset rule, so a daily series reports one business
        // day and a never-resetting series reports its single open period.
        var period = built.ResetRule.PeriodOf(request.Instant, request.Calendar);
        var query = NumberingGapQuery.For(built, period);
        // The occupancy scan is bounded by the same query that Explain reads, so the report and
        // the scanned numbers always describe one period.
        var report = NumberingGapReport.Explain(query, _occupancy.Scan(query));

        return Task.FromResult(new GapReportOutcome(report, NumberingSeriesFault.None));
    }
}
