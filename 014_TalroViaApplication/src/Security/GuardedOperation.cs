using TalroVia.Application.Network;
using TalroVia.Core.Auditing;
using TalroVia.Core.Security;

namespace TalroVia.Application.Security;

/// <summary>What a caller gets back from a guarded operation: the verdict on it, plus the limit that
/// decided the matter when there was one - an administrator override still writes an audit row for
/// the operation itself, so the caller needs the figure to say so (SEC-PRM-007).</summary>
public readonly record struct GuardedOutcome<TResult>(
    GuardVerdict Verdict,
    TResult Result,
    PermissionKey Permission,
    PermissionLimit Limit,
    long RequestedScaledUnits);

/// <summary>
/// The home for an operation that changes money or stock - the single guarded entry point
/// (ARCHITECTURE-CLEAN.md §5).
///
/// The guard, in this order, and each refusal audited because a direct call must be no more capable
/// than a denied call (SEC-PRM-002):
/// 1. the actor's effective permission set, for the required permission and any second one;
/// 2. the licence lock, for an operation blocked while locked (SEC-LCK-005);
/// 3. the coordinator requirement, for the two §2.5 lists a non-coordinator branch never originates
///    (SEC-NET-005);
/// 4. the actor's own effective limit, against the figure the concrete named if it names one
///    (SEC-PRM-008).
///
/// An operation may check or spend, never both. <b>Check</b> (<see cref="RequestedScaledUnits(TRequest)"/>
/// set) is for a command whose figure the caller already holds: an over-limit figure is returned as
/// <see cref="GuardVerdict.ApprovalRequired"/> without running, so the caller parks the request
/// and approves once a holder is there (LCR-REQ-010/014/015). A check audits nothing of its own -
/// it spends no one's authority. <b>Spend</b> (<see cref="RequestedScaledUnits(TRequest)"/> left
/// unset) runs the operation.
///
/// Two figures the guard needs rather than the concrete held behind a service port: the branch role
/// (§2.5), passed because a permission's coordinatorOnly flag is presentation-only (SEC-NET-005); and
/// the originating register (SEC-ANL-003), given at the port boundary as the other services here.
/// Every successful execution is audited by the concrete inside its own transaction and never from
/// here - a @request mutation writes no audit row and an operation knows its own shape.
/// </summary>
public abstract class GuardedOperation<TRequest, TResult>
{
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    /// <param name="registerUid">A value rather than a resolver, where the caller is a stand-alone
    /// process and the figure then cannot change under it.</param>
    /// <param name="branchRole">Omitted where the operation cannot be called on a non-coordinator
    /// branch - it is then always the coordinator role (SEC-NET-005).</param>
    protected GuardedOperation(IAuditWriter audit, Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : this(audit, branchUid, () => registerUid, branchRole)
    {
    }

    /// <summary>
    /// Every other constructor ends up here. The register is resolved at each write, not captured,
    /// so a register opened later is still recorded.
    /// </summary>
    protected GuardedOperation(IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(registerUid);

        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
    }

    /// <summary>The register this process is: <see cref="Registers.Host.HostedRegister.RegisterUid"/>
    /// wherever that is known, the figure every replicated row of ours carries (SEC-ANL-003), or
    /// <see cref="Guid.Empty"/> when none is known.</summary>
    protected Guid OwnRegisterUid => registerUid() ?? Guid.Empty;

    /// <summary>The permission the operation needs. One per operation, and can never come from
    /// presentation (SEC-PRM-001).</summary>
    protected abstract PermissionKey RequiredPermission { get; }

    /// <summary>A second permission the operation needs outright rather than one to spend, for the
    /// one operation whose meaning is a change of the grant itself:
    /// <see cref="StaffUser.ChangeGrantOperation"/> is <c>@administrator.grant</c>, and holding that
    /// must never be enough to write a grant that itself holds the permission - a second layer under
    /// the editor's own rule, checked wherever the operation can reach the database (SEC-PRM-012).</summary>
    protected virtual PermissionKey? AlsoRequiredPermission => null;

    /// <summary>What §2.5 says about where the operation may start. A ledger list
    /// (<see cref="OriginationClass.CoordinatorOnly"/>) is refused on a non-coordinator branch. Read
    /// from the concrete's own constants rather than each check's copy, so a second origination path
    /// cannot diverge (SEC-NET-005).</summary>
    protected abstract OriginationClass Originates { get; }

    /// <summary>The audit table a guard refusal is written to for this operation (SEC-PRM-002) - the
    /// table the operation already writes to, which on a @request is merely staged (§2.4).</summary>
    protected virtual AuditEntityType RefusedEntityType => AuditEntityType.Operation;

    /// <summary>A lock is guidance on most operations (SLR-LFR-014/015) - a missing stays-logged-in sentinel
    /// and a refused offline trial are both routed rather than refused - so the guard does not block
    /// generically. The operations that permanently deny while locked override this, pairing it with a
    /// <see cref="GuardVerdict.LicenceLocked"/> refusal.</summary>
    protected virtual bool BlockedWhileLocked => false;

    protected abstract Task<TResult> ExecuteAsync(UserActor actor, TRequest request, CancellationToken cancellationToken);

    public async Task<GuardedOutcome<TResult>> InvokeAsync(UserActor actor, TRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        PermissionKey permission = RequiredPermission;

        // Permission is checked first, so an actor without it learns nothing about lock, branch
        // role or limits. Every refusal below is audited before it returns.
        if (!actor.Permissions.Has(permission))
        {
            await AuditRefusalAsync(actor, AuditAction.OperationRefused, permission, cancellationToken)
                .ConfigureAwait(false);
            return new(GuardVerdict.PermissionDenied, default!, permission, PermissionLimit.NotHeld, 0);
        }

        // The second permission is audited under its own name, so the audit row shows which of the
        // two was missing.
        if (AlsoRequiredPermission is { } second && !actor.Permissions.Has(second))
        {
            await AuditRefusalAsync(actor, AuditAction.OperationRefused, second, cancellationToken)
                .ConfigureAwait(false);
            return new(GuardVerdict.PermissionDenied, default!, second, PermissionLimit.NotHeld, 0);
        }

        // The lock is consulted only for operations that opt in. All others run while locked.
        if (BlockedWhileLocked && actor.EntitlementLock.RefusesBlockedAction())
        {
            await AuditRefusalAsync(actor, AuditAction.OperationRefusedLicenceLocked, permission, cancellationToken)
                .ConfigureAwait(false);
            return new(GuardVerdict.LicenceLocked, default!, permission, PermissionLimit.NotHeld, 0);
        }

        if (Originates == OriginationClass.CoordinatorOnly)
        {
            // With no role source, the branch is taken to be the coordinator, so the refusal below
            // can never fire.
            BranchRole role = branchRole is null
                ? BranchRole.Coordinator
                : await branchRole(cancellationToken).ConfigureAwait(false);
            // Only the Client role is refused; any other role is allowed to originate.
            if (role == BranchRole.Client)
            {
                await AuditRefusalAsync(actor, AuditAction.OperationRefusedNotCoordinator, permission, cancellationToken)
                    .ConfigureAwait(false);
                return new(GuardVerdict.NotCoordinator, default!, permission, PermissionLimit.NotHeld, 0);
            }
        }

        // VND-PRM-005. The staff users are the only persisted implementation of the limits; any
        // other permission set holds no limit at all.
        var limits = actor.Permissions as IPermissionLimits;
        // An actor whose permission set does not implement IPermissionLimits, or that holds no
        // limit for this permission, gets NotHeld.
        PermissionLimit limit = limits?.LimitFor(permission) ?? PermissionLimit.NotHeld;

        // The figure the request carries - and, for a command, the one an approver is shown while it
        // waits (§0.2 table), so the two cannot drift apart.
        long? requested = RequestedScaledUnits(actor, request);
        if (requested is { } amount)
        {
            // A derived guard that names a figure against a permission with no limit type would never
            // refuse - PermissionLimit.Permits returns true for everything but Capped, so an
            // un-bounded permission reads as permanently within its limit. That fails silently, which
            // is the worst failure mode this work package has (SEC-PRM-008), so it fails loudly here
            // instead, once, in the first test of that operation.
            if (!PermissionCatalog.Definition(permission).BearsThreshold)
            {
                // This is thrown rather than returned, so a misdeclared operation cannot run at
                // all once it names a figure.
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"'{permission}' bears no threshold in the permission catalog, so a requested amount cannot be checked against one. Either declare the unit in PermissionCatalog or stop overriding RequestedScaledUnits (SEC-PRM-008)."));
            }

            // Check - the default flow (LCR-REQ-010). A figure already in hand that the actor is not
            // limited for is returned rather than executed, with nothing running. Nothing is spent
            // and nothing is audited.
            if (!limit.Permits(amount))
            {
                // Nothing executes and nothing is audited. The limit and amount are returned so
                // the caller can park the request for approval.
                return new(GuardVerdict.ApprovalRequired, default!, permission, limit, amount);
            }
        }

        // Any exception from ExecuteAsync propagates unaltered; the guard writes no audit row for
        // a failed execution.
        TResult result = await ExecuteAsync(actor, request, cancellationToken).ConfigureAwait(false);

        // In the spend flow no figure is named, so the outcome reports zero requested units.
        return new(GuardVerdict.Executed, result, permission, limit, requested.GetValueOrDefault());
    }

    /// <summary>A figure that opts into the limiting catalogue, or <see langword="null"/> - the
    /// default - when the permission carries no numeric ceiling (SEC-PRM-008).</summary>
    protected virtual long? RequestedScaledUnits(TRequest request) => null;

    protected virtual long? RequestedScaledUnits(UserActor actor, TRequest request) =>
        RequestedScaledUnits(request);

    protected Task AuditAsync(UserActor actor, AuditAction action, AuditEntityType entityType,
        Guid? entityUid, AuditValue before, AuditValue after, CancellationToken cancellationToken,
        Guid? approverUid = null, string reason = "") =>
        audit.WriteAsync(AuditEventOf(actor, action, entityType, entityUid, before, after, approverUid, reason), cancellationToken);

    /// <summary>The event every audit of this guard is built from, with the identity of the register
    /// it was written on. Projected from the actor at the point of writing, never stored on it: the
    /// test-bench record-store actor, for one, is constructed before its host has opened a register at
    /// all, so a figure carried there would be stale (SEC-ANL-003).</summary>
    protected AuditEvent AuditEventOf(UserActor actor, AuditAction action, AuditEntityType entityType,
        Guid? entityUid, AuditValue before, AuditValue after, Guid? approverUid = null, string reason = "")
    {
        ArgumentNullException.ThrowIfNull(actor);

        return new AuditEvent
        {
            Action = action,
            EntityType = entityType,
            EntityUid = entityUid,
            ActorUid = actor.UserUid,
            ApproverUid = approverUid,
            BeforeValue = before,
            AfterValue = after,
            Reason = reason,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            OnlineState = AuditOnlineState.Unknown,
        };
    }

    private Task AuditRefusalAsync(UserActor actor, AuditAction action, PermissionKey permission,
        CancellationToken cancellationToken)
    {
        // The refused operation's identity is the only figure there is to record.
        return AuditAsync(actor, action, RefusedEntityType, entityUid: null,
            before: AuditValue.Absent, after: AuditValue.FromText(permission.Name), cancellationToken);
    }
}
