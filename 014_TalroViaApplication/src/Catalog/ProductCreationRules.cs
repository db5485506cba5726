/*
 * Checks a request for a new product and either refuses it with a verdict or returns the finished
 * product, all before anything is stored. Build runs the checks in a fixed order and returns the
 * first refusal it meets. The unit, product and barcode stores are only queried here. Once every
 * check passes, the request's fields are copied onto the product from Product.Create, with
 * defaults filled in and some values normalised.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Application.Security;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The conditions a new product must meet. A refusal is decided here,
/// before anything is stored.
/// </summary>
internal static class ProductCreationRules
{
    /// <summary>
    /// An absent amount is never negative, so optional prices left empty pass.
    /// </summary>
    internal static bool IsNegative(Money? amount) => amount.HasValue && amount.Value.ScaledUnits < 0;

    /// <summary>
    /// Only two amounts in the same currency are compared. A missing amount or differing currencies
    /// gives false here, and the tax-inclusive check still runs. For example, ScaledUnits 1,200,000
    /// against an MRP of 1,000,000 gives true.
    /// </summary>
    internal static bool ExceedsMrp(Money? price, Money? mrp)
        => price.HasValue && mrp.HasValue && price.Value.Currency == mrp.Value.Currency
            && price.Value.ScaledUnits > mrp.Value.ScaledUnits;

    /// <summary>
    /// If either amount is absent, there is no minimum to fall below.
    /// </summary>
    internal static bool BelowMinimum(Money? price, Money? minimum)
        => price.HasValue && minimum.HasValue && price.Value.ScaledUnits < minimum.Value.ScaledUnits;

    /// <summary>
    /// The tax-inclusive reading of the ceiling. The rates are those of the
    /// product's tax group and category.
    /// </summary>
    internal static bool ExceedsMrpWithTax(
        Money? price,
        bool priceIsTaxInclusive,
        Guid? taxGroupUid,
        Guid? categoryUid,
        Money? mrp,
        Func<Guid?, Guid?, IReadOnlyList<TalroVia.Core.Monetary.TaxRate>>? taxRatesOf)
    {
        // Without a price there is nothing to hold against the ceiling.
        if (!price.HasValue)
        {
            return false;
        }

        // When MrpCeiling.Positive yields no ceiling, nothing is compared and the price passes
        // this check.
        var ceiling = MrpCeiling.Positive(mrp);
        if (!ceiling.HasValue)
        {
            return false;
        }

        // With no rate lookup, an empty rate list is passed. The price is then read as given, and
        // any tax arithmetic rounds half away from zero.
        return MrpCeiling.ExceedsAtSave(
            price.Value,
            priceIsTaxInclusive,
            taxRatesOf?.Invoke(taxGroupUid, categoryUid) ?? Array.Empty<TalroVia.Core.Monetary.TaxRate>(),
            ceiling.Value,
            RoundingMode.HalfAwayFromZero);
    }

    /// <summary>
    /// The device type survives only where serials are captured and the
    /// requested type is a defined one.
    /// </summary>
    internal static DeviceType DeviceTypeFor(SerialCaptureMode mode, DeviceType requested)
        => mode == SerialCaptureMode.Off || !DeviceTypes.IsDefined(requested) ? DeviceType.None : requested;

    /// <summary>The covers with their names trimmed.</summary>
    internal static IReadOnlyList<WarrantyCover> TrimmedCovers(IReadOnlyList<WarrantyCover> covers)
        => [.. covers.Select(cover => cover with { Name = cover.Name.Trim() })];

    /// <summary>
    /// Every check a new product must pass, and the product it yields.
    /// <paramref name="priceChangeByDefault"/> and
    /// <paramref name="medicineByDefault"/> are the two settings consulted
    /// only where the caller left the matter open.
    /// </summary>
    internal static ProductBuild Build(
        UserActor actor,
        NewProduct request,
        Guid uid,
        IUnitStore units,
        IProductStore products,
        IBarcodeStore barcodes,
        Func<bool> medicineByDefault,
        Func<bool> priceChangeByDefault,
        Func<Guid?, Guid?, IReadOnlyList<TalroVia.Core.Monetary.TaxRate>>? taxRatesOf)
    {
        // The three default and rate delegates are not checked here because each is invoked
        // through a null-conditional call.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(barcodes);

        // A null from Product.Create is treated as a missing mandatory field. Because this check
        // comes first, every later check can rely on a product existing.
        var product = Product.Create(uid, request.Name, request.Price, request.UnitCode);
        if (product is null)
        {
            return new ProductBuild(CatalogEditVerdict.MandatoryFieldMissing, null);
        }

        // Any one of the four amounts being negative refuses the whole request.
        if (IsNegative(request.Price) || IsNegative(request.CostPrice) || IsNegative(request.MinSellingPrice) || IsNegative(request.Mrp))
        {
            return new ProductBuild(CatalogEditVerdict.PriceNegative, null);
        }

        // The price is refused if it exceeds the MRP directly in the same currency, or once tax is
        // taken into account.
        if (ExceedsMrp(request.Price, request.Mrp)
            || ExceedsMrpWithTax(
                request.Price,
                request.PriceIsTaxInclusive,
                request.TaxGroupUid,
                request.CategoryUid,
                request.Mrp,
                taxRatesOf))
        {
            return new ProductBuild(CatalogEditVerdict.PriceAboveMrp, null);
        }

        // Without cost permission, setting any cost-related field refuses the request, even when
        // its value is valid. Leaving all three empty passes.
        if (!actor.Permissions.Has(Permissions.ProductViewCost)
            && (request.CostPrice.HasValue || request.MinSellingPrice.HasValue || request.MarkupBasisPoints.HasValue))
        {
            return new ProductBuild(CatalogEditVerdict.CostNotPermitted, null);
        }

        // This runs after the MRP checks, so a price that is both above the MRP and below the
        // minimum is reported as above the MRP.
        if (BelowMinimum(request.Price, request.MinSellingPrice))
        {
            return new ProductBuild(CatalogEditVerdict.PriceBelowMinimum, null);
        }

        // Covers are checked as sent, before their names are trimmed for the stored product.
        if (request.WarrantyCovers.Any(cover => cover.Check() != WarrantyCoverProblem.None))
        {
            return new ProductBuild(CatalogEditVerdict.WarrantyCoverInvalid, null);
        }

        // The unit code must name a unit that the store can find.
        if (units.Find(request.UnitCode) is null)
        {
            return new ProductBuild(CatalogEditVerdict.UnknownUnit, null);
        }

        // An empty SKU skips the uniqueness lookup, so any number of products may leave it blank.
        if (request.Sku.Length > 0 && products.FindBySku(request.Sku) is not null)
        {
            return new ProductBuild(CatalogEditVerdict.SkuTaken, null);
        }

        if (request.Barcode.Length > 0)
        {
            // A null third argument means no product is excluded from the search for a holder.
            var holder = GtinFormMatch.FindHolder(barcodes, request.Barcode, null);
            if (holder is not null)
            {
                var holderProduct = products.Find(holder.ProductUid);
                // The refusal names the holder. If that product cannot be found, the name is
                // empty.
                return new ProductBuild(CatalogEditVerdict.BarcodeTaken, null, holder.ProductUid, holderProduct?.Name ?? string.Empty);
            }
        }

        // The price-change flag falls back to the setting and then to true. The medicine flag
        // falls back to the setting only when serial capture is off. The image identity is an
        // empty string when there is no image.
        var built = product with
        {
            NameUrdu = request.NameUrdu,
            ReceiptName = request.ReceiptName,
            PriceIsTaxInclusive = request.PriceIsTaxInclusive,
            CostPrice = request.CostPrice,
            Sku = request.Sku,
            ProductCode = request.ProductCode,
            CategoryUid = request.CategoryUid,
            BrandUid = request.BrandUid,
            TaxGroupUid = request.TaxGroupUid,
            Type = request.Type,
            IsWeighed = request.IsWeighed,
            IsIncomplete = request.IsIncomplete,
            Tags = request.Tags,
            Description = request.Description,
            KitchenName = request.KitchenName,
            IsLooseSaleAllowed = request.IsLooseSaleAllowed,
            MarkupBasisPoints = request.MarkupBasisPoints,
            MinSellingPrice = request.MinSellingPrice,
            Mrp = request.Mrp,
            PriceChangeAllowed = request.PriceChangeAllowed
                ?? priceChangeByDefault?.Invoke()
                ?? true,
            DiscountProhibited = request.DiscountProhibited,
            IsFavourite = request.IsFavourite,
            TileColour = request.TileColour,
            Image = request.Image,
            ImageMediaType = request.ImageMediaType,
            // The identity of whatever is now shown, or its absence.
            ImageHash = (request.Image is { Length: > 0 } stored ? ProductImageIdentity.Compute(stored) : ""),
            ExpiryTracked = request.ExpiryTracked,
            BatchTracked = request.BatchTracked,
            ExpiryReturnDays = request.ExpiryReturnDays,
            ExpiryDiscountDays = request.ExpiryDiscountDays,
            OnExpiry = request.OnExpiry,
            ReturnableToSupplier = request.ReturnableToSupplier,
            WarrantyCovers = TrimmedCovers(request.WarrantyCovers),
            WarrantyTerms = request.WarrantyTerms,
            SerialCaptureMode = request.SerialCaptureMode,
            DeviceType = DeviceTypeFor(request.SerialCaptureMode, request.DeviceType),
            GenericName = request.GenericName,
            SaltComposition = request.SaltComposition,
            Strength = request.Strength,
            DosageForm = request.DosageForm,
            StorageConditions = request.StorageConditions,
            ShelfLocation = request.ShelfLocation,
            IsMedicine = request.IsMedicine
                ?? (request.SerialCaptureMode == SerialCaptureMode.Off && (medicineByDefault?.Invoke() ?? false)),
        };

        // An aggregate may not reach the store describing something the
        // product editor knows to be impossible.
        if (built.IsMedicineAndSerial)
        {
            // This can still happen when the request itself marks the product as a medicine while
            // serial capture is on, because the default only applies when the flag is left open.
            return new ProductBuild(CatalogEditVerdict.MedicineAndSerialExclusive, null);
        }

        // The product is returned, not stored, so saving it is the caller's job.
        return new ProductBuild(CatalogEditVerdict.Applied, built);
    }
}
