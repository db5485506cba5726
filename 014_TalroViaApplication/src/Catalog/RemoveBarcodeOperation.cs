/*
 * Removes one barcode value from a product, but only if the barcode store holds that exact value
 * for the requesting product. It reuses the assignment request type. After a removal, the product
 * is written back and the audit records the old value with an absent new value.
 */
namespace TalroVia.Application.Catalog;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

/// <summary>Removes a barcode from the product it is assigned to.</summary>
public sealed class RemoveBarcodeOperation : ProductOperation<AssignBarcodeRequest>
{
    private readonly IBarcodeStore barcodes;

    internal RemoveBarcodeOperation(
        IProductStore products, IBarcodeStore barcodes, IAuditWriter audit, Guid branchUid,
        Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        this.barcodes = barcodes;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, AssignBarcodeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        Product? product = Products.Find(request.ProductUid);
        if (product is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.ProductUid);
        }

        // This is an exact-value lookup, unlike the canonical-form lookup used when assigning. The
        // other GTIN encoding of a held code is not found here.
        BarcodeAssignment? existing = barcodes.Find(request.Value);
        // A value that is unheld, or held by another product, returns NoChange. This means one
        // product's request can never strip another product's code.
        if (existing is null || existing.ProductUid != request.ProductUid)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.NoChange, request.ProductUid);
        }

        barcodes.Remove(request.Value);
        Products.Update(product);
        await AuditAsync(actor, AuditAction.BarcodeChanged, AuditEntityType.Product, request.ProductUid,
            AuditValue.FromText(request.Value), AuditValue.Absent, cancellationToken).ConfigureAwait(false);

        return new CatalogEditOutcome(CatalogEditVerdict.Applied, request.ProductUid);
    }
}
