/*
 * Builds the guarded cash-drawer operations from one shared set of dependencies and exposes them,
 * along with the raw movement store, as properties. Cash-in and cash-out each wrap their own
 * CashMovementRecorder, built from the same store, drawer-balance and open-session delegates. The
 * two recorders differ only in the permission required and the direction forced onto the request.
 * View and export operations get just the store, the audit writer and the branch and register.
 * Export operations also get the write delegate. Each operation's ExecuteAsync hands the recorder
 * a callback into the base class's AuditAsync, so recorder audit entries go through the guarded
 * operation.
 */
using System;
using System.Threading.Tasks;

using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Application.Security;

namespace TalroVia.Application.Payments;

/// <summary>
/// The cash drawer operations. It takes the cash store, the drawer balance and
/// the session the till has open.
/// </summary>
public sealed class CashMovementService {
    /// <param name="branchUid">
    /// The branch this drawer has been assigned to.
    /// </param>
    /// <param name="registerUid">
    /// The register the station is bound to, or none.
    /// </param>
    public CashMovementService(
        ICashMovementStore movements,
        Func<Guid, Money> drawer,
        Func<Guid> openSession,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Func<string, string, System.Threading.Tasks.Task> write,
        Guid branchUid,
        Func<Guid?> registerUid,
        Currency currency,
        Func<CashDirection, string?>? configuredReasons = null,
        Func<DateOnly>? businessDay = null,
        Func<int, Guid?>? moneyAccountOf = null) {
        // Required services and delegates are rejected here when null. The three trailing optional
        // delegates may be null and are passed through unchanged.
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(drawer);
        ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(registerUid);

        // In and Out get separate recorder instances, but both read balances and the open session
        // through the same delegates passed to this constructor.
        In = new RecordCashInOperation(
            movements, drawer, openSession, ids, clock, audit, branchUid, registerUid, currency,
            configuredReasons, businessDay, moneyAccountOf);
        Out = new RecordCashOutOperation(
            movements, drawer, openSession, ids, clock, audit, branchUid, registerUid, currency,
            configuredReasons, businessDay, moneyAccountOf);
        Movements = movements;
        // Viewing never touches the drawer, session, clock or id generator. It needs only the
        // store, auditing and the branch/register scope.
        View = new ViewCashMovementsOperation(movements, audit, branchUid, registerUid);
        ViewOtherTill = new ViewOtherTillMovementsOperation(
            movements, audit, branchUid, registerUid);
        // The write delegate is used only by the two export operations.
        Export = new ExportCashMovementsOperation(
            movements, write, audit, branchUid, registerUid);
        ExportOtherTill = new ExportOtherTillMovementsOperation(
            movements, write, audit, branchUid, registerUid);
    }

    public RecordCashInOperation In { get; }
    public RecordCashOutOperation Out { get; }
    public ICashMovementStore Movements { get; }
    public ViewCashMovementsOperation View { get; }
    public ViewOtherTillMovementsOperation ViewOtherTill { get; }
    public ExportCashMovementsOperation Export { get; }
    public ExportOtherTillMovementsOperation ExportOtherTill { get; }
}

// Each verb is its own handler with its own permission; the writing of one
// direction is the recorder's, the dispatching of a verb is these classes.

/// <summary>The cash-in verb.</summary>
public sealed class RecordCashInOperation
    : GuardedOperation<NewCashMovement, CashMovementOutcome> {
    /// <summary>
    /// Owns the actual recording. This class only adds the permission guard and fixes the
    /// direction.
    /// </summary>
    private readonly CashMovementRecorder recorder;

    internal RecordCashInOperation(
        ICashMovementStore movements,
        Func<Guid, Money> drawer,
        Func<Guid> openSession,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        Currency currency,
        Func<CashDirection, string?>? configuredReasons = null,
        Func<DateOnly>? businessDay = null,
        Func<int, Guid?>? moneyAccountOf = null)
        : base(audit, branchUid, registerUid) {
        // The recorder gets no audit writer. Its auditing arrives per call as the callback built
        // in ExecuteAsync.
        recorder = new CashMovementRecorder(
            movements, drawer, openSession, ids, clock, branchUid, registerUid, currency,
            configuredReasons, businessDay, moneyAccountOf);
    }

    /// <summary>
    /// These overrides tell the base guard which permission is needed and that the verb is refused
    /// while locked. They also set the audit entity type recorded for a refusal.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CashIn;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    /// <summary>
    /// The with-expression overwrites Direction, so a caller-supplied Out is recorded as In. The
    /// lambda routes the recorder's audit writes through the base class's AuditAsync.
    /// </summary>
    protected override Task<CashMovementOutcome> ExecuteAsync(
        UserActor actor, NewCashMovement request, System.Threading.CancellationToken cancellationToken)
        => recorder.RecordAsync(
            actor, request with { Direction = global::TalroVia.Domain.Payments.CashDirection.In },
            (who, action, type, uid, before, after, token)
                => AuditAsync(who, action, type, uid, before, after, token),
            cancellationToken);
}

/// <summary>The cash-out verb.</summary>
public sealed class RecordCashOutOperation
    : GuardedOperation<NewCashMovement, CashMovementOutcome> {
    /// <summary>
    /// A separate recorder from the cash-in one, built with identical arguments.
    /// </summary>
    private readonly CashMovementRecorder recorder;

    internal RecordCashOutOperation(
        ICashMovementStore movements,
        Func<Guid, Money> drawer,
        Func<Guid> openSession,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        Currency currency,
        Func<CashDirection, string?>? configuredReasons = null,
        Func<DateOnly>? businessDay = null,
        Func<int, Guid?>? moneyAccountOf = null)
        : base(audit, branchUid, registerUid) {
        recorder = new CashMovementRecorder(
            movements, drawer, openSession, ids, clock, branchUid, registerUid, currency,
            configuredReasons, businessDay, moneyAccountOf);
    }

    /// <summary>
    /// Same guard settings as cash-in except for the CashOut permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CashOut;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    // Absent for an approved movement; otherwise the request's own amount.
    protected override long? RequestedScaledUnits(NewCashMovement request) {
        // For example, an unapproved request whose Amount has ScaledUnits 2500 yields 2500. Once
        // ApprovedBy is set, the result is null whatever the amount. Cash-in does not override
        // this, so it keeps the base class behaviour.
        long? units;
        units = request.ApprovedBy is not null ? default(long?) : request.Amount.ScaledUnits;
        return units;
    }

    /// <summary>
    /// Direction is forced to Out regardless of what the request carried, mirroring the cash-in
    /// handler.
    /// </summary>
    protected override Task<CashMovementOutcome> ExecuteAsync(
        UserActor actor, NewCashMovement request, System.Threading.CancellationToken cancellationToken)
        => recorder.RecordAsync(
            actor, request with { Direction = global::TalroVia.Domain.Payments.CashDirection.Out },
            (who, action, type, uid, before, after, token)
                => AuditAsync(who, action, type, uid, before, after, token),
            cancellationToken);
}
