using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Reads one product's suppliers: the supplier lines with their agreed terms and costs, and the
/// suppliers that have delivered it without being listed for it.
/// </summary>
/// <remarks>
/// Requires the supplier-view permission. <see cref="ProductSuppliersView.CostsShown"/> reports
/// whether the cost columns are shown; a reader without the cost permission gets those columns
/// withheld outright, the agreed terms included.
/// </remarks>
[EditionFeature(Feature.PurchaseOrdersAndReceipts)]
public sealed class ViewProductSuppliersOperation : GuardedOperation<ProductSuppliersQuery, ProductSuppliersView>
{
    private readonly IProductSupplierReads reads;

    internal ViewProductSuppliersOperation(
        IProductSupplierReads reads, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // Checked here so a missing reader fails at construction rather than on the first request.
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SupplierView;

    /// <remarks>A read originates nothing.</remarks>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <remarks>A locked till should not page through suppliers.</remarks>
    protected override bool BlockedWhileLocked => true;

    /// <remarks>Refusals are filed against <see cref="AuditEntityType.Supplier"/>.</remarks>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    /// <inheritdoc />
    protected override Task<ProductSuppliersView> ExecuteAsync(
        UserActor actor, ProductSuppliersQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Product is read before the cost check, so both paths start from one unfiltered view.
        var view = reads.ForProduct(request.ProductUid);

        // Reader with the cost permission gets the view exactly as read, with only the flag set so
        // callers know the cost columns are filled.
        if (actor.Permissions.Has(Permissions.ProductViewCost))
            return Task.FromResult(view with { CostsShown = true });

        // Without the cost permission the cost columns and the agreed terms are withheld; the
        // supplier lines themselves are not.
        // Every supplier line is rebuilt with its agreed terms and both cost figures nulled, so no
        // cost reaches the reader through this view's lines.
        // Delivered-not-listed entries carry only a last cost, so that is the one figure cleared
        // here; the entries themselves stay visible.
        var withheld = view with
        {
            CostsShown = false,
            Suppliers = [.. view.Suppliers.Select(line =>
                line with { Agreed = null, LastCost = null, PreviousCost = null })],
            DeliveredNotListed = [.. view.DeliveredNotListed.Select(each =>
                each with { LastCost = null })],
        };

        return Task.FromResult(withheld);
    }
}
