namespace TalroVia.Application.Catalog;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

/// <summary>
/// Assigns a barcode to a product, or to one of the product's pack levels.
/// </summary>
public sealed class AssignBarcodeOperation : ProductOperation<AssignBarcodeRequest>
{
    private readonly IBarcodeStore barcodes;

    /// <summary>
    /// Optional; when absent, every request that names a pack ends as PackNotFound.
    /// </summary>
    private readonly IPackLevelStore? packs;

    internal AssignBarcodeOperation(
        IProductStore products, IBarcodeStore barcodes, IAuditWriter audit, Guid branchUid,
        Guid? registerUid, BranchRoleSource? branchRole = null, IPackLevelStore? packs = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        this.barcodes = barcodes;
        this.packs = packs;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    /// <summary>
    /// Only the coordinator originates this edit, so barcode uniqueness is decided in one place.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, AssignBarcodeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Product existence is checked before the value, so an unknown product reports
        // UnknownProduct even when the value is also blank.
        Product? product = Products.Find(request.ProductUid);
        if (product is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.ProductUid);
        }

        // An empty value or a multiplier below one cannot be assigned; "1" means a single piece.
        if (string.IsNullOrWhiteSpace(request.Value) || request.QuantityMultiplier < 1)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.BarcodeUnencodable, request.ProductUid);
        }

        // The same GTIN in two equivalent encodings (12-digit UPC vs its 13-digit EAN form) is one product
        // code, not two, so the current holder is looked up by canonical form.
        BarcodeAssignment? existingAssignment = GtinFormMatch.FindHolder(this.barcodes, request.Value, request.ProductUid);
        if (existingAssignment is not null)
        {
            // Re-assigning a code the product already holds, in either GTIN form, is reported as
            // NoChange rather than an error.
            if (existingAssignment.ProductUid == request.ProductUid)
            {
                return new CatalogEditOutcome(CatalogEditVerdict.NoChange, request.ProductUid);
            }

            Product? holder = Products.Find(existingAssignment.ProductUid);
            // The holder's name falls back to empty when that product is no longer found, so the
            // outcome still carries a name.
            return new CatalogEditOutcome(CatalogEditVerdict.BarcodeTaken, request.ProductUid, ConflictingProductUid: existingAssignment.ProductUid, ConflictingProductName: holder?.Name ?? string.Empty);
        }

        // A pack's barcode must name a pack that exists and belongs to this product.
        if (request.PackUid is Guid packUid)
        {
            PackLevel? pack = this.packs?.Find(packUid);
            if (pack is null || pack.ProductUid != request.ProductUid)
            {
                return new CatalogEditOutcome(CatalogEditVerdict.PackNotFound, request.ProductUid);
            }

            // An archived pack cannot be given a new code.
            if (pack.IsArchived)
            {
                return new CatalogEditOutcome(CatalogEditVerdict.PackArchived, request.ProductUid);
            }
        }

        // A pack already carries its own multiplier, so a pack's barcode records one.
        this.barcodes.Add(new BarcodeAssignment(
            request.Value, request.ProductUid, BarcodeGenerator.Classify(request.Value),
            request.PackUid is null ? request.QuantityMultiplier : 1, request.PackUid));
        // Touching the product after the store change lets the product's own record reflect the
        // new barcode.
        Products.Update(product);
        // The audit records no prior value and the new code as the after value.
        await AuditAsync(actor, AuditAction.BarcodeChanged, AuditEntityType.Product, request.ProductUid,
            AuditValue.Absent, AuditValue.FromText(request.Value), cancellationToken).ConfigureAwait(false);

        return new CatalogEditOutcome(CatalogEditVerdict.Applied, request.ProductUid);
    }
}
