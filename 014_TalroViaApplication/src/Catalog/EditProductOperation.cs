using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Devices;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Edits one product, price and all, in a single operation.
///
/// Prices are not a separate concern behind a separate door. There is no <c>SetPriceOperation</c>: the retail price, the cost,
/// the markup rule and the minimum-selling floor are fields on the product, and they are validated and written together with
/// the rest of the edit. The price IS the edit.
/// </summary>
public sealed class EditProductOperation : ProductOperation<Product>
{
    /// <summary>
    /// Required collaborators; the constructor rejects null for both, unlike the optional pack
    /// store.
    /// </summary>
    private readonly IUnitStore units;
    private readonly IProductMovementHistory movements;

    /// <summary>
    /// The pack store, or <see langword="null"/> for a host that does not register one.
    ///
    /// With one, the edit refuses to change the unit, the type or the serial capture of a product that has pack levels — see
    /// <see cref="CatalogEditVerdict.PacksBlockChange"/>.
    /// </summary>
    private readonly IPackLevelStore? packs;

    /// <summary>
    /// Internal, so instances come from inside the application layer; branchRole and packs are
    /// optional and may be omitted by a host.
    /// </summary>
    internal EditProductOperation(IProductStore products, IUnitStore units, IProductMovementHistory movements, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null,
        IPackLevelStore? packs = null) : base(products, audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(movements);
        this.units = units;
        this.movements = movements;
        this.packs = packs;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>
    /// A product edit is not allowed while the register is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// Validates the request against the stored product, then writes the edited product and audits the before and after images.
    /// </summary>
    protected override async Task<CatalogEditOutcome> ExecuteAsync(UserActor actor, Product request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The stored product is the before-image: cost pinning, the unit and tracking locks, the
        // minimum-price check and the audit all compare against it.
        Product? before = Products.Find(request.Uid);
        if (before is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.Uid, default, "", default, default, "");
        }

        // The image hash is recomputed from the image bytes whenever bytes are sent, so a hash that does not match the picture
        // cannot be written. A request without image bytes keeps its ImageHash exactly as requested.
        byte[]? imageBytes = request.Image;
        // Done before validation so every later check, the stored row and the audited after-image
        // all carry the recomputed hash.
        var verified = request with
        {
            ImageHash = imageBytes is { Length: > 0 } image ? ProductImageIdentity.Compute(image) : request.ImageHash,
        };
        request = verified;

        // --- Validation, in the order a till can act on it ---------------------------------------------------------------
        if (string.IsNullOrWhiteSpace(request.Name) || request.RetailPrice is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.MandatoryFieldMissing, request.Uid, default, "", default, default, "");
        }

        // No negative price, ever: prices are assigned straight from the request, so they are refused here, at the one door.
        if (IsNegative(request.RetailPrice) || IsNegative(request.CostPrice) || IsNegative(request.MinSellingPrice) || IsNegative(request.Mrp))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.PriceNegative, request.Uid, default, "", default, default, "");
        }

        // The selling price may not exceed the MRP, neither as entered nor once tax is added to a tax-inclusive price. This sits
        // BEFORE the cost permission gate below, so the operator hears about the price they actually entered.
        if (ExceedsMrp(request.RetailPrice, request.Mrp) || ExceedsMrpWithTax(request.RetailPrice, request.PriceIsTaxInclusive, request.TaxGroupUid, request.CategoryUid, request.Mrp))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.PriceAboveMrp, request.Uid, default, "", default, default, "");
        }

        // An editor without the view-cost permission may not write cost: a cost-bearing field that is sent and differs from the
        // stored value is refused, and the three cost-bearing fields are pinned to the before-image.
        bool editorSeesCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // A cost field left null in the request is not an attempt to write cost and passes; only a
        // sent value that differs from the stored one is refused.
        if (!editorSeesCost && ((request.CostPrice is not null && request.CostPrice != before.CostPrice)
            || (request.MinSellingPrice is not null && request.MinSellingPrice != before.MinSellingPrice)
            || (request.MarkupBasisPoints is not null && request.MarkupBasisPoints != before.MarkupBasisPoints)))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.CostNotPermitted, request.Uid, default, "", default, default, "");
        }
        if (!editorSeesCost)
        {
            // Pinning also overwrites a null sent by an editor who cannot see cost, so such an
            // editor can never clear a stored cost, minimum or markup.
            request = request with
            {
                CostPrice = before.CostPrice,
                MinSellingPrice = before.MinSellingPrice,
                MarkupBasisPoints = before.MarkupBasisPoints,
            };
        }
        // A product already below its minimum can still be edited for other reasons; the check
        // fires only when the retail price or the minimum itself changes. Because of the pinning
        // above, a cost-blind editor can trip it only by changing the retail price.
        if (BelowMinimum(request.RetailPrice, request.MinSellingPrice) && (request.RetailPrice != before.RetailPrice || request.MinSellingPrice != before.MinSellingPrice))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.PriceBelowMinimum, request.Uid, default, "", default, default, "");
        }

        // A cover that fails its own check is a fact about the REQUEST and is refused. An absent collection leaves the product's
        // prior covers exactly as they were.
        IReadOnlyList<WarrantyCover>? decodable = request.WarrantyCovers;
        // One invalid cover rejects the whole edit; nothing partial is written.
        if (decodable is not null && decodable.Any(cover => cover.Check() != WarrantyCoverProblem.None))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.WarrantyCoverInvalid, request.Uid, default, "", default, default, "");
        }
        // Null keeps the stored covers, while an empty list is a real request and passes through
        // trimming.
        request = request with
        {
            WarrantyCovers = decodable is null ? before.WarrantyCovers : ProductOperation<Product>.TrimmedCovers(decodable),
        };

        // The unit is checked even when unchanged, so a product whose stored unit has left the
        // catalogue cannot be saved until a known unit is sent.
        if (units.Find(request.UnitCode) is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownUnit, request.Uid, default, "", default, default, "");
        }

        // A product with pack levels keeps its unit, type and serial capture: changing any of them would break the pack chain.
        if (packs is not null)
        {
            if (!string.Equals(request.UnitCode, before.UnitCode, StringComparison.Ordinal)
                || request.Type != before.Type
                || request.SerialCaptureMode != before.SerialCaptureMode)
            {
                // The pack store is only queried when one of the three fields actually changes,
                // which keeps an ordinary edit from touching it.
                if (packs.ForProduct(request.Uid, false).Count > 0)
                {
                    return new CatalogEditOutcome(CatalogEditVerdict.PacksBlockChange, request.Uid, default, "", default, default, "");
                }
            }
        }

        // Changing unit-of-measure or product type once a product has a recorded movement would corrupt that product's historical quantities (both the
        // quantity column and its unit column), so both are locked for any product that has ever moved.
        if (!string.Equals(request.UnitCode, before.UnitCode, StringComparison.Ordinal) || request.Type != before.Type)
        {
            // Movement history is only queried when the unit or type changes; the tracking-flag
            // and device checks below may query it again.
            if (movements.HasMoved(request.Uid))
            {
                return new CatalogEditOutcome(CatalogEditVerdict.UnitLockedByStock, request.Uid, default, "", default, default, "");
            }
        }

        // Live SKU uniqueness, but an unchanged SKU (the product's own) is not a conflict: that is every ordinary edit.
        if (request.Sku.Length > 0)
        {
            // An empty SKU skips the lookup, so any number of products may share the empty SKU.
            Product? holder = Products.FindBySku(request.Sku);
            if (holder is not null && holder.Uid != request.Uid)
            {
                return new CatalogEditOutcome(CatalogEditVerdict.SkuTaken, request.Uid, default, "", default, default, "");
            }
        }

        // The expiry, batch and serial-capture settings are locked once the product has a recorded movement.
        if ((request.ExpiryTracked != before.ExpiryTracked || request.BatchTracked != before.BatchTracked || request.SerialCaptureMode != before.SerialCaptureMode) && movements.HasMoved(request.Uid))
        {
            // Serial capture is checked here and also by the pack rule above; with packs present
            // that rule answers first, with PacksBlockChange.
            return new CatalogEditOutcome(CatalogEditVerdict.TrackingFlagLocked, request.Uid, default, "", default, default, "");
        }

        // The device type follows from the serial capture mode.
        request = request with { DeviceType = DeviceTypeFor(request.SerialCaptureMode, request.DeviceType) };

        // The device type is locked once the product has moved, like the tracking flags, unless the product was not a device before.
        if (request.DeviceType != before.DeviceType && before.DeviceType != DeviceType.None && movements.HasMoved(request.Uid))
        {
            return new CatalogEditOutcome(CatalogEditVerdict.TrackingFlagLocked, request.Uid, default, "", default, default, "");
        }

        // A medicine product and serial capture exclude each other.
        if (request.IsMedicineAndSerial)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.MedicineAndSerialExclusive, request.Uid, default, "", default, default, "");
        }

        // A request carrying medicine details marks the product as a medicine; naming a stored medicine product as ordinary while
        // sending medicine details is refused.
        if (request.CarriesMedicineDetails)
        {
            // Only the combination stored-as-medicine, requested-as-ordinary, with details
            // present, is refused; otherwise sending details forces the flag on.
            if (!request.IsMedicine && before.IsMedicine)
            {
                return new CatalogEditOutcome(CatalogEditVerdict.MedicineDetailsPresent, request.Uid, default, "", default, default, "");
            }
            request = request with { IsMedicine = true };
        }

        // Missingness is computed, never operator-declared.
        request = request with { IsIncomplete = IncompleteAfter(before, request) };

        // State is never editable here; it is always taken from the stored product, so archive and
        // restore stay the only ways to change it.
        Products.Update(request with { State = before.State });

        // The after-image repeats the State override so the audit matches the stored row exactly.
        await AuditAsync(actor, AuditAction.ProductEdited, AuditEntityType.Product, request.Uid,
                before: AuditValue.FromText(Render(before)),
                after: AuditValue.FromText(Render(request with { State = before.State })),
                cancellationToken)
            .ConfigureAwait(false);

        return new CatalogEditOutcome(CatalogEditVerdict.Applied, request.Uid, default, "", default, default, "");
    }

    /// <summary>
    /// Returns the incomplete flag to store. When both the old and new retail prices are positive,
    /// the requested flag is kept; a positive retail price on a product without one before is
    /// incomplete only if there is no category; no positive retail price is always incomplete.
    /// </summary>
    private bool IncompleteAfter(Product before, Product request)
    {
        bool hadRetail = request.RetailPrice is { ScaledUnits: > 0 };
        bool hadOldRetail = before.RetailPrice is { ScaledUnits: > 0 };

        // A product with variants keeps the flag as requested; it is not recomputed from its own fields.
        if (Products.HasVariants(request.Uid))
        {
            return request.IsIncomplete;
        }

        if (request.SerialTracked)
        {
            // Serial-tracked products are judged only by the completeness gaps, where only the
            // category counts for a device-tracked product.
            return ProductCompleteness.Gaps(request.CategoryUid, request.TaxGroupUid, null, tracksDevices: true, hasVariants: false, request.RetailPrice) != ProductGaps.None;
        }
        if (hadRetail && hadOldRetail)
        {
            return request.IsIncomplete;
        }
        if (hadRetail)
        {
            return request.CategoryUid is null;
        }
        return true;
    }

    internal Func<Guid, Guid?>? CategoryTaxGroupOf { get; set; }
}
