/*
 * Acknowledges one alert for a subject and occurrence. It looks the alert up in the catalog,
 * refuses critical alerts, records the acknowledgement in the store and reads the stored row back.
 * It audits only when the store reports that this call wrote the first acknowledgement. The
 * overrides give the base operation its required permission, its origination class, its lock
 * behaviour and the entity type used for refusals.
 */
using System.Globalization;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Marks an alert seen, and audits the mark itself — but only the first time.
/// </summary>
[EditionFeature(Feature.OmnichannelSync)]
public sealed class AcknowledgeAlertOperation : GuardedOperation<AcknowledgeAlertRequest, AlertAcknowledgement>
{
    private readonly IAlertAcknowledgementStore store;
    private readonly IClock clock;

    public AcknowledgeAlertOperation(
        IAlertAcknowledgementStore store,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);

        this.store = store;
        this.clock = clock;
    }

    protected override PermissionKey RequiredPermission => Permissions.AlertAcknowledge;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Alert;

    protected override async Task<AlertAcknowledgement> ExecuteAsync(
        UserActor actor,
        AcknowledgeAlertRequest request,
        CancellationToken cancellationToken)
    {
        // An id the catalog does not know is rejected before anything is written.
        var alert = AlertCatalog.Find(request.AlertId)
            ?? throw new ArgumentException(
                $"'{request.AlertId}' is not an alert type this build declares, so there is nothing to acknowledge. " +
                $"See {nameof(AlertCatalog)}.",
                nameof(request));

        if (alert.Severity == AlertSeverity.Critical)
        {
            // Checked here rather than trusting the front: critical alerts can never be marked as seen,
            // whoever makes the call.
            throw new ArgumentException(
                $"'{request.AlertId}' is a Serious alert. It stays until the condition is fixed and cannot " +
                "be marked as seen (ADR-0159 D2).",
                nameof(request));
        }

        // The acknowledgement time comes from the injected clock and never from the request.
        var when = clock.Effective;
        // A negative count is stored as zero, so a request with Count -3 records 0 seen. The
        // return value says whether this call created the row.
        var wasFirst = store.Acknowledge(
            request.AlertId,
            request.SubjectUid,
            request.Occurrence,
            actor.UserUid,
            Math.Max(request.Count, 0),
            when);

        // Read back rather than constructed: when two registers acknowledge the same row at the same
        // instant the first one wins, and the row on disk is the thing that is true.
        var visible = store.ReadSince(request.Occurrence, actor.UserUid);
        // The row is looked up by alert id and subject uid among the rows the store returns for
        // this occurrence and user.
        if (!visible.TryGetValue((request.AlertId, request.SubjectUid), out var row))
        {
            throw new InvalidOperationException(
                $"The acknowledgement of '{request.AlertId}' for {request.Occurrence:O} could not be read back " +
                "immediately after being written. The table is append-only, so a row that exists cannot be absent.");
        }

        if (wasFirst)
        {
            // The audit value always uses invariant culture and a yyyy-MM-dd occurrence. A count
            // of zero or less is worded as "shown again", while a count such as 4 is worded as "4
            // seen". Repeat acknowledgements write no audit entry.
            await AuditAsync(
                actor,
                AuditAction.AlertAcknowledged,
                AuditEntityType.Alert,
                request.SubjectUid,
                AuditValue.Absent,
                AuditValue.FromText(request.Count <= 0
                    ? string.Create(
                        CultureInfo.InvariantCulture,
                        $"{request.AlertId} for {request.Occurrence:yyyy-MM-dd}, shown again")
                    : string.Create(
                        CultureInfo.InvariantCulture,
                        $"{request.AlertId} for {request.Occurrence:yyyy-MM-dd}, {request.Count} seen")),
                cancellationToken).ConfigureAwait(false);
        }

        // The actor, time and count come from the stored row. When another register won a
        // concurrent write, the caller gets that register's values, and WasFirst still describes
        // only its own call.
        return new AlertAcknowledgement(
            request.AlertId,
            request.SubjectUid,
            request.Occurrence,
            row.ActorUid,
            row.AtUtc,
            wasFirst,
            row.CountSeen);
    }
}
