/*
 * Turns a requested new product into a stored one and audits it. `ExecuteAsync` and `CreateAsync`
 * both lead into `CreateCoreAsync`, which has `ProductCreationRules` build and check the product,
 * stores it with its optional first barcode, and only then writes the creation audit. The
 * medicine, price-change and tax-rate delegates are set after construction by the administration
 * set and read on every create, so a create before they are set builds with them left `null`. A
 * refused build or a product-limit failure returns a verdict and writes no creation audit.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Creates a product with at most one barcode — company generated or
/// manufacturer assigned. More barcodes are added later.
/// <para>
/// The application layer rebuilds the product from its validated inputs rather than
/// trusting the composer (<see cref="ProductCreationRules"/>): the checks all run here,
/// never in the screen.
/// </para>
/// </summary>
public sealed class CreateProductOperation : ProductOperation<NewProduct>
{
    private readonly IBarcodeStore barcodes;
    private readonly IUnitStore units;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Optional; when `null`, a product and its barcode are stored by two separate writes.
    /// </summary>
    private readonly IProductWithBarcodeWriter? withBarcode;

    internal CreateProductOperation(
        IProductStore products,
        IBarcodeStore barcodes,
        IUnitStore units,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        IProductWithBarcodeWriter? withBarcode = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        this.barcodes = barcodes;
        this.units = units;
        this.ids = ids;
        this.withBarcode = withBarcode;
    }

    /// <summary>Whether a new product starts as medicine, when configured.</summary>
    internal Func<bool>? MedicineByDefault { get; set; }

    /// <summary>Whether a new product allows its price to be changed, when configured.</summary>
    internal Func<bool>? PriceChangeByDefault { get; set; }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, NewProduct request, CancellationToken cancellationToken) =>
        CreateAsync(actor, request, string.Empty, cancellationToken);

    /// <summary>Creates the product, appending a note to its audit record when one is given.</summary>
    internal Task<CatalogEditOutcome> CreateAsync(
        UserActor actor, NewProduct request, string auditNote, CancellationToken cancellationToken) =>
        CreateCoreAsync(actor, request, auditNote, cancellationToken);

    private async Task<CatalogEditOutcome> CreateCoreAsync(
        UserActor actor, NewProduct request, string auditNote, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A new id is drawn before any check, so a refused request still uses up one id.
        ProductBuild build = ProductCreationRules.Build(
            actor, request, ids.NewId(), units, Products, barcodes,
            MedicineByDefault, PriceChangeByDefault, TaxRatesOf);
        Product product = build.Product;
        // A `null` product means the rules refused the request; the verdict and any conflicting
        // product are passed back with `Guid.Empty` as the product id.
        if (product is null)
        {
            return new CatalogEditOutcome(
                build.Verdict, Guid.Empty, build.ConflictingProduct, build.ConflictingProductName,
                default(Quantity), default(Money), "");
        }

        try
        {
            // With the writer present, the product and its barcode land in one database
            // transaction; with no barcode, only the product is added.
            if (request.Barcode.Length > 0 && withBarcode is not null)
            {
                withBarcode.AddWithBarcode(
                    product,
                    new BarcodeAssignment(request.Barcode, product.Uid, BarcodeGenerator.Classify(request.Barcode), 1, null));
            }
            else
            {
                Products.Add(product);
                if (request.Barcode.Length > 0)
                {
                    // The first barcode always counts one unit and names no pack level, so it
                    // stands for a loose item.
                    barcodes.Add(new BarcodeAssignment(
                        request.Barcode, product.Uid, BarcodeGenerator.Classify(request.Barcode), 1, null));
                    Products.Update(product);
                }
            }
        }
        catch (ProductLimitReachedException)
        {
            // Either storage path can hit the product limit; it becomes a verdict instead of an
            // exception, and no creation audit is written.
            return new CatalogEditOutcome(
                CatalogEditVerdict.ProductLimitReached, Guid.Empty, default(Guid), "",
                default(Quantity), default(Money), "");
        }

        // For example, a rendered product `R` with note `N` is audited as `R;N`, while an empty
        // note leaves just `R`.
        await AuditAsync(
            actor,
            AuditAction.ProductCreated,
            AuditEntityType.Product,
            product.Uid,
            AuditValue.Absent,
            AuditValue.FromText(Render(product) + (auditNote.Length > 0 ? ";" + auditNote : string.Empty)),
            cancellationToken).ConfigureAwait(false);

        // Success carries the new product's id and no conflicting product.
        return new CatalogEditOutcome(
            CatalogEditVerdict.Applied, product.Uid, default(Guid), "",
            default(Quantity), default(Money), "");
    }
}
