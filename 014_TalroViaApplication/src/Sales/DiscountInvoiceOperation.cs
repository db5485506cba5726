using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>An invoice discount on the cart's bill.</summary>
/// <seealso cref="CartApplication"/>
/// <seealso cref="ApprovalGrants"/>
/// <seealso cref="ApprovableOperation.InvoiceDiscount"/>
public sealed class DiscountInvoiceOperation : GuardedOperation<InvoiceDiscountRequest, CartOperationResult>
{
    private readonly SalesCart cart;
    private readonly ApprovalGrants? grants;
    private readonly Guid cartToken;

    /// <summary>As for every guarded operation, plus the cart itself — and, for an approval-backed
    /// sale, the shared <see cref="ApprovalGrants"/> plus the cart's identity, so a live grant for
    /// this bill is honoured and spent. Without the grants every request goes through the
    /// threshold check.</summary>
    public DiscountInvoiceOperation(
        SalesCart cart,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ApprovalGrants? grants = null,
        Guid cartToken = default)
        : base(audit, branchUid, registerUid)
    {
        // Grants are optional and may be null; the cart is not.
        ArgumentNullException.ThrowIfNull(cart);

        this.cart = cart;
        this.grants = grants;
        // With the default token every cart shares one bill scope, so a grant for one bill could
        // match another; callers passing grants should pass the cart's real token.
        this.cartToken = cartToken;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesDiscountInvoice;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    /// <summary>The requested figure is the discount's bill percentage.</summary>
    protected override long? RequestedScaledUnits(InvoiceDiscountRequest request) => request.PercentageScaledUnits;

    /// <summary>A live grant for this bill, approver and figure needs no further check;
    /// otherwise the discount's bill percentage is checked.</summary>
    protected override long? RequestedScaledUnits(UserActor actor, InvoiceDiscountRequest request)
    {
        // A grant only waives the check when it matches this actor, this operation, this cart's
        // bill scope, the named approver and the exact figure; any mismatch falls through to the
        // normal threshold check.
        if (grants is { } shared && request.ApprovedBy is { } approvedBy
            && shared.IsLive(actor.UserUid, ApprovableOperation.InvoiceDiscount, ApprovalGrantScope.Bill(cartToken), approvedBy, request.PercentageScaledUnits))
        {
            // Returning null means no figure is submitted for the limit check.
            return null;
        }

        return request.PercentageScaledUnits;
    }

    protected override Task<CartOperationResult> ExecuteAsync(UserActor actor, InvoiceDiscountRequest request, CancellationToken cancellationToken)
    {
        CartOperationResult result = cart.SetInvoiceDiscount(request.Discount);

        // The grant is spent only when the cart reports Applied, so a refused or unchanged
        // discount leaves the approval usable for a retry on the same bill.
        if (result.Outcome == CartOperationOutcome.Applied && grants is { } shared && request.ApprovedBy is { } approvedBy)
        {
            // Only now, after the cart has actually applied it, is the approval spent.
            shared.TryConsume(actor.UserUid, ApprovableOperation.InvoiceDiscount, ApprovalGrantScope.Bill(cartToken), approvedBy, request.PercentageScaledUnits);
        }

        return Task.FromResult(result);
    }
}
