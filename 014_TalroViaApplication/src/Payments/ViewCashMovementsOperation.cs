using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// A page of cash movements for the older tills card: the signed-in register's own (cash.view),
/// or — with register.view_others — any till's.
/// </summary>
/// <remarks>The card predates this operation; adding branch-wide reach to it without a permission would silently widen access.</remarks>
public sealed class ViewCashMovementsOperation : GuardedOperation<CashMovementFilter, CashMovementPage>
{
    private readonly ICashMovementStore movements;

    public ViewCashMovementsOperation(ICashMovementStore movements, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(movements);
        this.movements = movements;
    }

    protected override Security.PermissionKey RequiredPermission => Permissions.CashView;
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked terminal names no one; the same rule the tills card always enforced.</summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    protected override Task<CashMovementPage> ExecuteAsync(UserActor actor, CashMovementFilter request, CancellationToken cancellationToken)
    {
        // The caller's RegisterUid is overwritten with the signed-in till's, so cash.view alone
        // can never read another till; when OwnRegisterUid is null the store receives no till
        // filter.
        var scoped = request with { RegisterUid = OwnRegisterUid };
        return Task.FromResult(CashMovementPage.Read(movements, scoped));
    }
}

/// <summary>Movements at any till in the branch: register.view_others.</summary>
public sealed class ViewOtherTillMovementsOperation : GuardedOperation<CashMovementFilter, CashMovementPage>
{
    private readonly ICashMovementStore movements;

    public ViewOtherTillMovementsOperation(ICashMovementStore movements, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(movements);
        this.movements = movements;
    }

    protected override Security.PermissionKey RequiredPermission => Permissions.RegisterViewOthers;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    /// <summary>
    /// The request passes through untouched: register.view_others is what lets a manager name any
    /// till, or none for the whole branch.
    /// </summary>
    protected override Task<CashMovementPage> ExecuteAsync(UserActor actor, CashMovementFilter request, CancellationToken cancellationToken) =>
        Task.FromResult(CashMovementPage.Read(movements, request));
}
