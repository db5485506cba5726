using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Resolves a scanned code to a sellable product, guarded by the catalog-view permission.
/// <c>Originates</c> is <see cref="OriginationClass.None"/>: no target entity exists before the
/// lookup succeeds.
/// </summary>
public sealed class BarcodeLookupOperation : GuardedOperation<string, BarcodeLookupResult>
{
    private readonly IBarcodeStore barcodes;
    private readonly IProductStore products;
    private readonly IBarcodeTemplateStore templates;
    /// <summary>
    /// Optional: when no pack-level store is supplied, every pack-assigned barcode resolves as not
    /// found.
    /// </summary>
    private readonly IPackLevelStore? packLevels;

    public BarcodeLookupOperation(
        IBarcodeStore barcodes,
        IProductStore products,
        IBarcodeTemplateStore templates,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        IPackLevelStore? packLevels = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(templates);
        this.barcodes = barcodes;
        this.products = products;
        this.templates = templates;
        this.packLevels = packLevels;
    }

    protected override PermissionKey RequiredPermission => Permissions.CatalogView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<BarcodeLookupResult> ExecuteAsync(
        UserActor actor,
        string request,
        CancellationToken cancellationToken)
    {
        // Null or empty input is a plain miss with multiplier 1, not an exception, so a blank scan
        // never throws.
        if (string.IsNullOrEmpty(request))
        {
            return Task.FromResult(new BarcodeLookupResult(
                Found: false, default, 1, null, null));
        }

        // 1) a directly-assigned barcode outranks any embedded reading.
        BarcodeAssignment? direct = barcodes.Find(request);
        if (direct != null)
        {
            return Task.FromResult(Resolve(direct.ProductUid, direct.QuantityMultiplier, null, direct.PackUid));
        }

        // 2) a printed label's variable-weight barcode carries an item code plus its own price/weight.
        foreach (BarcodeTemplate template in templates.Active())
        {
            // Templates are tried in the order Active() yields them; the first one that decodes
            // and whose item code is assigned wins.
            EmbeddedBarcodeReading reading = template.Decode(request);
            if (!reading.IsDecoded)
            {
                continue;
            }
            // A decoded label whose item code has no assignment falls through to the next template
            // rather than ending the search.
            BarcodeAssignment? embedded = barcodes.Find(reading.ItemCode);
            if (embedded != null)
            {
                return Task.FromResult(Resolve(embedded.ProductUid, embedded.QuantityMultiplier, reading, embedded.PackUid));
            }
        }

        // A code no template decodes, or whose item codes are all unassigned, lands here with
        // multiplier 1.
        return Task.FromResult(new BarcodeLookupResult(
            Found: false, default, 1, null, null));
    }

    /// <summary>
    /// Resolves an already-stored assignment to a product hit, for a caller that has already
    /// looked up the assignment itself. A bare assignment is always a direct hit, with no
    /// embedded reading.
    /// </summary>
    internal BarcodeLookupResult ResolveAssignment(BarcodeAssignment assignment)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        return Resolve(assignment.ProductUid, assignment.QuantityMultiplier, null, assignment.PackUid);
    }

    /// <summary>
    /// Whether a code's shape is recognised by any active printed-label template at all,
    /// independent of whether that item code is actually assigned.
    /// </summary>
    internal bool HasEmbeddedLabelShape(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        foreach (BarcodeTemplate template in templates.Active())
        {
            // Any verdict other than NotDecoded counts, so a shape match can return true even when
            // IsDecoded is false for that reading.
            if (template.Decode(code).Verdict != BarcodeDecodeVerdict.NotThisTemplate)
            {
                return true;
            }
        }
        return false;
    }

    private BarcodeLookupResult Resolve(Guid productUid, int multiplier, EmbeddedBarcodeReading? embedded, Guid? packUid)
    {
        // A stored assignment can point at a product that no longer exists; that is a miss that
        // still carries the embedded reading for the caller.
        Product? product = products.Find(productUid);
        if (product == null)
        {
            return new BarcodeLookupResult(Found: false, default, 1, embedded, null);
        }

        PackLevel? pack = null;
        if (packUid.HasValue)
        {
            // A barcode assigned to a specific pack level resolves to that level. A pack level
            // that cannot be found, or one belonging to a DIFFERENT product, is treated as
            // unassigned, never as a silent cross-product hit.
            pack = packLevels?.Find(packUid.Value);
            // Also reached when the pack-level store is null, because the null-conditional Find
            // then yields null.
            if (pack == null || pack.ProductUid != productUid)
            {
                return new BarcodeLookupResult(Found: false, default, 1, embedded, null);
            }
            // The pack level defines its own count — the assignment's stored QuantityMultiplier
            // is ignored for a pack-assigned code.
            multiplier = 1;
        }

        // Multiplier is the assignment's value for plain codes, or 1 for pack-assigned ones, e.g.
        // a multiplier of 6 stored on a pack code still reports 1.
        return new BarcodeLookupResult(
            Found: true, new ProductHit(product.Uid, product.Name, product.Sku, product.UnitCode,
                product.RetailPrice, product.State, product.IsIncomplete, null, null), multiplier, embedded, pack);
    }
}
