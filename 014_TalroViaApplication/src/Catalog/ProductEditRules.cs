using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;
using TalroVia.Application.Security;

namespace TalroVia.Application.Catalog;

/// <summary>
/// What an article's audit row says about it, in the order it is said.
/// </summary>
public static class ProductAuditShape
{
    public static string Render(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);

        // The keys and their order make up the audit text. Changing either alters every row
        // rendered from now on. The invariant culture keeps digits and signs the same on every
        // machine.
        return string.Concat(
            FormattableString.Invariant(
                $"name={product.Name};unit={product.UnitCode};price_e4={Scaled(product.RetailPrice)};cost_e4={Scaled(product.CostPrice)};sku={product.Sku};type={(int)product.Type};state={(int)product.State}"),
            FormattableString.Invariant(
                $";markup_bp={Number(product.MarkupBasisPoints)};min_price_e4={Scaled(product.MinSellingPrice)};mrp_e4={Scaled(product.Mrp)};price_change={(product.PriceChangeAllowed ? 1 : 0)};no_discount={(product.DiscountProhibited ? 1 : 0)}"),
            FormattableString.Invariant(
                $";expiry_tracked={(product.ExpiryTracked ? 1 : 0)};batch_tracked={(product.BatchTracked ? 1 : 0)};on_expiry={(int)product.OnExpiry}"),
            FormattableString.Invariant($";serial={(int)product.SerialCaptureMode}"),
            FormattableString.Invariant($";device_type={(int)product.DeviceType}"),
            (product.IsMedicine || product.CarriesMedicineDetails) ? ";medicine=1" : string.Empty,
            // The identity only, never the bytes.
            FormattableString.Invariant($";image={ProductImageIdentity.ForAudit(product.ImageHash)}"),
            product.WarrantyCovers is { } covers ? ";warranty=" + RenderCovers(covers) : string.Empty);
    }

    // The covers in their order, each as kind, name, length, unit and start
    // rule, followed by the part it is for where that is not the default.
    private static string RenderCovers(IReadOnlyList<WarrantyCover> covers)
        => covers.Count == 0
            ? "none"
            : string.Join(
                "|",
                covers.Select(cover => FormattableString.Invariant(
                    $"{(int)cover.Kind}:{cover.Name}:{cover.Length}:{(int)cover.Unit}:{(int)cover.StartRule}") + ForPart(cover)));

    // The default cover is written without the part.
    private static string ForPart(WarrantyCover cover)
        => cover.For == WarrantyCoverFor.EveryDevice
            ? string.Empty
            : ":for" + ((int)cover.For).ToString(CultureInfo.InvariantCulture);

    // The scaled integer as it is. Nothing here divides, so no rounding
    // mode is involved.
    private static string Scaled(Money? amount)
        => amount is { } whole ? whole.ScaledUnits.ToString(CultureInfo.InvariantCulture) : "none";

    /// <summary>
    /// A markup of null is written as "none", so it is never confused with a markup of 0.
    /// </summary>
    private static string Number(int? value)
        => value is { } whole ? whole.ToString(CultureInfo.InvariantCulture) : "none";
}

/// <summary>
/// The outcome of building a new product: the verdict, the product when it
/// was applied, and the holder of a conflicting barcode when there is one.
/// </summary>
internal readonly record struct ProductBuild(
    CatalogEditVerdict Verdict,
    Product? Product,
    Guid ConflictingProduct = default,
    string ConflictingProductName = "")
{
}
