using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Shows how accurate the counting has been, returning state rather than throwing.
/// </summary>
[EditionFeature(Feature.InventoryManagement)]
public sealed class ViewCountAccuracyOperation : GuardedOperation<CountAccuracyRequest, CountAccuracyReport>
{
    /// <summary>
    /// The audit writer is kept here as well as passed to the base, since sensitive reads are
    /// recorded through it directly.
    /// </summary>
    private readonly ICountAccuracyReportStore reports;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    /// <summary>
    /// Invoked on each sensitive read so the register current at that moment is recorded, not the
    /// one at construction.
    /// </summary>
    private readonly Func<Guid?> registers;

    /// <param name="reports">The path to the counting registers.</param>
    /// <param name="audit">The audit trail refusals and sensitive reads are recorded in.</param>
    /// <param name="branchUid">The branch the read is recorded against.</param>
    /// <param name="registerUid">The register read at the time of each call, not bound once.</param>
    public ViewCountAccuracyOperation(
        ICountAccuracyReportStore reports,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);

        this.reports = reports;
        this.audit = audit;
        this.branchUid = branchUid;
        registers = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Refused while the register is locked, since the report can expose counter performance and
    /// stock values.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// The refusal names the report.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <summary>
    /// Reads the report. Grouped by counter it needs the staff performance permission as well: without
    /// it the refusal is recorded and a refused report returned; with it the read is recorded as a
    /// sensitive read.
    /// </summary>
    protected override async Task<CountAccuracyReport> ExecuteAsync(
        UserActor actor, CountAccuracyRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Money values are included only for actors who may view profit; everyone else sees scaled
        // units only.
        var includeValue = actor.Permissions.Has(Permissions.ReportViewProfit);

        if (request.Grouping == CountAccuracyGrouping.Counter)
        {
            // Grouping by counter ranks individual staff, so it needs the staff performance
            // permission beyond the report permission.
            if (!actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
            {
                // The refusal is written to the audit trail before returning, naming the missing
                // permission as the after value.
                await AuditAsync(
                    actor,
                    AuditAction.OperationRefused,
                    RefusedEntityType,
                    entityUid: null,
                    before: AuditValue.Absent,
                    after: AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name),
                    cancellationToken).ConfigureAwait(false);

                // A refused verdict carries empty rows and zero totals, so IsReported is false and
                // no figure can be taken for real data.
                return new CountAccuracyReport(
                    CountAccuracyVerdict.StaffPerformanceRefused,
                    request.Grouping,
                    Array.Empty<CountAccuracyGroup>(),
                    0, 0, 0, 0, null, 0, false);
            }

            // The store read runs inside the sensitive read record so the access is logged
            // together with the read itself.
            return SensitiveReads.Record(
                audit,
                new SensitiveRead(
                    SensitiveReadKind.StaffPerformance,
                    actor.UserUid,
                    branchUid,
                    AuditEntityType.Report,
                    null)
                {
                    RegisterUid = registers(),
                    Reason = FormattableString.Invariant(
                        $"count-accuracy by-counter {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
                },
                () => reports.Read(request, includeValue));
        }

        // Product and period groupings name no staff and need no sensitive read record.
        return reports.Read(request, includeValue);
    }
}
