using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>What the caller asks to have done about one conflict.</summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed record ConflictSettlementRequest(
    SettlementSubject Subject,
    Guid SubjectUid,
    Guid? OtherUid,
    string? Note,
    string? NewUsername);

/// <summary>What actually happened.</summary>
[EditionFeature(Feature.SyncOrigin)]
public readonly record struct ConflictSettlementOutcome(
    SettlementVerdict Verdict,
    string? Before,
    string? After);

/// <summary>The one seam through which any of the settlements is written.</summary>
[EditionFeature(Feature.SyncOrigin)]
public interface IConflictSettlementStore
{
    /// <summary>Runs the settlement and reports the outcome.</summary>
    Task<ConflictSettlementOutcome> SettleAsync(
        ConflictSettlementRequest request, Guid userUid, CancellationToken cancellationToken = default);

    /// <summary>Whether the given conflict has already been settled.</summary>
    public bool IsSettled(SettlementSubject subject, Guid subjectUid)
    {
        // The default reports nothing as settled; a store that can tell must override this.
        return false;
    }
}

/// <summary>
/// The common body of the settlements, so that each of them checks authority and writes one
/// audit row the same way.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public abstract class SettleConflictOperation
    : GuardedOperation<ConflictSettlementRequest, ConflictSettlementOutcome>
{
    /// <summary>
    /// The single writer of settlements; every subclass goes through it, so no subclass writes
    /// state itself.
    /// </summary>
    private readonly IConflictSettlementStore store;

    protected SettleConflictOperation(
        IConflictSettlementStore store,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        // Checked here because the primary constructors of the subclasses pass the store straight
        // through.
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    /// <summary>The subject type this operation settles - checked against the request.</summary>
    protected abstract SettlementSubject Subject { get; }

    protected override PermissionKey RequiredPermission => Permissions.SyncResolveConflict;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.SyncConflict;

    protected override async Task<ConflictSettlementOutcome> ExecuteAsync(
        UserActor actor, ConflictSettlementRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Each subclass settles one subject type, so a request routed to the wrong operation is
        // refused before anything is written.
        if (request.Subject != Subject)
        {
            throw new ArgumentException("This operation settles a different kind of conflict.", nameof(request));
        }

        // The store runs first and the audit row follows, so a store that throws leaves no audit
        // row claiming a settlement.
        var outcome = await store.SettleAsync(request, actor.UserUid, cancellationToken)
            .ConfigureAwait(false);

        // One audit row per settlement whatever the verdict. The "after" value is the store's text
        // only when settled; otherwise it is the verdict's name, so a refusal is still legible in
        // the log.
        await AuditAsync(
            actor,
            AuditAction.SyncConflictSettled,
            AuditEntityType.SyncConflict,
            request.SubjectUid,
            AuditValue.FromText(outcome.Before),
            AuditValue.FromText(outcome.Verdict == SettlementVerdict.Settled ? outcome.After : outcome.Verdict.ToString()),
            cancellationToken,
            reason: request.Note ?? string.Empty).ConfigureAwait(false);

        // The outcome goes back unchanged, including a verdict other than Settled; callers must
        // check it.
        return outcome;
    }
}

/// <summary>
/// Sets the applier's arrival aside and lets the occupant of its code keep it.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed class SettleRecordClashOperation(
    IConflictSettlementStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : SettleConflictOperation(store, audit, branchUid, registerUid)
{
    /// <summary>
    /// Only this and the other three overrides differ among the settlements; permission and
    /// auditing stay in the base.
    /// </summary>
    protected override SettlementSubject Subject => SettlementSubject.RecordClash;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// Acknowledges a sync incident.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed class AcknowledgeIncidentOperation(
    IConflictSettlementStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : SettleConflictOperation(store, audit, branchUid, registerUid)
{
    protected override SettlementSubject Subject => SettlementSubject.Incident;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// Renames this applier's clashing account to the requested username.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed class RenameClashingAccountOperation(
    IConflictSettlementStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : SettleConflictOperation(store, audit, branchUid, registerUid)
{
    protected override SettlementSubject Subject => SettlementSubject.AccountClash;

    /// <summary>
    /// The only settlement here that permits any origination, since renaming an account writes a
    /// new username.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.Any;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// Keeps this applier's product under the shared code.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed class KeepLocalProductOperation(
    IConflictSettlementStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : SettleConflictOperation(store, audit, branchUid, registerUid)
{
    protected override SettlementSubject Subject => SettlementSubject.ProductClash;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
}
