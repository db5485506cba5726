using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Security;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Request to change one sale line's per-unit price.
/// </summary>
public readonly record struct LinePriceOverride(
    long LineId, Money Price, long DeviationScaledUnits,
    Guid? ApprovedBy = null, Guid? BelowMinimumApprovedBy = null);

/// <summary>The guarded operation behind the change-price screen's Enter.</summary>
/// <remarks>
/// A line whose product does not allow price changes is refused; a line unknown to the cart is passed
/// on to the cart.
/// </remarks>
public sealed class OverrideLinePriceOperation : GuardedOperation<LinePriceOverride, CartOperationResult>
{
    private readonly SalesCart cart;
    private readonly Func<Guid, bool> priceChangeAllowed;

    public OverrideLinePriceOperation(
        SalesCart cart, IAuditWriter audit, Guid branchUid, Guid? registerUid,
        Func<Guid, bool> priceChangeAllowed)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(priceChangeAllowed);
        this.cart = cart;
        this.priceChangeAllowed = priceChangeAllowed;
    }

    /// <summary>
    /// Callers need the change-price permission; the base class checks it before ExecuteAsync runs.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesChangePrice;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.SaleLine;

    /// <summary>
    /// Null, because the request carries no quantity for the base class to check.
    /// </summary>
    protected override long? RequestedScaledUnits(LinePriceOverride request) => null;

    protected override Task<CartOperationResult> ExecuteAsync(UserActor actor, LinePriceOverride request, CancellationToken cancellationToken)
    {
        // An unknown line id skips the per-product rule and is left to SetLinePrice to answer.
        CartLineInput? line = cart.Find(request.LineId);
        // The per-product rule is checked only after the permission check in the base class has
        // passed.
        if (line is not null && !priceChangeAllowed(line.ProductUid))
        {
            return Task.FromResult(new CartOperationResult(
                CartOperationOutcome.RefusedPriceChangeNotAllowed, request.LineId));
        }

        // Only BelowMinimumApprovedBy goes to the cart; ApprovedBy and DeviationScaledUnits are
        // not used here.
        return Task.FromResult(cart.SetLinePrice(request.LineId, request.Price, request.BelowMinimumApprovedBy));
    }
}
