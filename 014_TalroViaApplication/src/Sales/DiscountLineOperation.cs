using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// Sets one line's discount to what a cashier asked of it.
/// </summary>
/// <remarks>
/// A live approval for the line is consumed only when the cart reports the discount as
/// <see cref="CartOperationOutcome.Applied"/>; any other outcome leaves it in place.
/// </remarks>
public sealed class DiscountLineOperation : GuardedOperation<LineDiscountRequest, CartOperationResult>
{
    private readonly SalesCart _cart;
    private readonly ApprovalGrants? _grants;
    private readonly Guid _cartToken;

    /// <summary>
    /// Begins discounting a line on a live sale.
    /// </summary>
    /// <param name="cart">The cart whose discount changes.</param>
    /// <param name="audit">The authority's audit sink.</param>
    /// <param name="branchUid">The branch carried into roles and the decision record.</param>
    /// <param name="registerUid">The register carried into roles and the decision record.</param>
    /// <param name="grants">The pending-approval store, where one is wired.</param>
    /// <param name="cartToken">Which live cart the store scopes to.</param>
    public DiscountLineOperation(
        SalesCart cart, IAuditWriter audit, Guid branchUid, Guid? registerUid,
        ApprovalGrants? grants = null, Guid cartToken = default)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(cart);
        _cart = cart;
        // With no grant store every request is checked against the permission cap, since
        // IsApproved is then always false.
        _grants = grants;
        // A default token still scopes grants; lines in carts sharing it share approvals.
        _cartToken = cartToken;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesDiscountLine;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.SaleLine;

    /// <summary>
    /// This overload ignores approvals; the actor-aware overload below is the one that can skip the
    /// cap.
    /// </summary>
    protected override long? RequestedScaledUnits(LineDiscountRequest request) => request.PercentageScaledUnits;

    /// <summary>
    /// The percentage the cap is asked about, or none when a live approval already covers it.
    /// </summary>
    protected override long? RequestedScaledUnits(UserActor actor, LineDiscountRequest request)
        => IsApproved(actor, request) ? null : request.PercentageScaledUnits;

    /// <summary>
    /// A live approval must match actor, operation, line scope in this cart, approver and the exact
    /// percentage typed; a different percentage is not covered.
    /// </summary>
    private bool IsApproved(UserActor actor, LineDiscountRequest request)
    {
        return _grants is not null
            && request.ApprovedBy is { } approver
            && _grants.IsLive(
                actor.UserUid,
                ApprovableOperation.LineDiscount,
                ApprovalGrantScope.Line(_cartToken, request.LineId),
                approver,
                request.PercentageScaledUnits);
    }

    /// <summary>
    /// The cart is changed first and the approval consumed after, so a refused or no-op discount
    /// never spends a sign-off the cashier may still need.
    /// </summary>
    protected override Task<CartOperationResult> ExecuteAsync(
        UserActor actor, LineDiscountRequest request, CancellationToken cancellationToken)
    {
        var result = _cart.SetLineDiscount(
            request.LineId, request.Discount, request.BelowMinimumApprovedBy, request.HoldAtMinimum);
        // The approval is consumed only when the discount was applied.
        if (result.Outcome == CartOperationOutcome.Applied
            && _grants is not null
            && request.ApprovedBy is { } approver)
        {
            // The same scope and percentage as the liveness check are passed, so the grant spent
            // is the one that waived the cap.
            _grants.TryConsume(
                actor.UserUid, ApprovableOperation.LineDiscount,
                ApprovalGrantScope.Line(_cartToken, request.LineId),
                approver, request.PercentageScaledUnits);
        }

        return Task.FromResult(result);
    }
}
