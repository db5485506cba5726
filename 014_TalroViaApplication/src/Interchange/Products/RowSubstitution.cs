namespace TalroVia.Application.Interchange.Products;

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Security;

/// <summary>
/// Substitutes the suggested answers of a row's cell issues before the row is
/// re-read.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
internal static class RowSubstitution
{
    /// <summary>
    /// Applies each issue's substitute text to its column: value-dropping
    /// warnings always, fixable errors only when
    /// <paramref name="includeErrors"/> is set.
    /// </summary>
    internal static ProductImportRow Apply(ProductImportRow row, IReadOnlyList<CellIssue> issues, bool includeErrors)
    {
        // Issues are applied in list order; when two issues patch the same column, the later one
        // wins.
        ProductImportRow result = row;
        foreach (CellIssue issue in issues)
        {
            // Value-dropping warnings always apply; any other issue applies only when it is a
            // fixable error and includeErrors is set.
            if (!DropsValue(issue) && (!includeErrors || issue.Severity != CellIssueSeverity.Error || !issue.Fixable))
            {
                continue;
            }

            // An unknown column leaves the row unchanged, because Set falls through to its default
            // arm.
            result = Set(result, issue.Column, issue.SubstituteText);
        }

        return result;
    }

    /// <summary>
    /// Whether applying <paramref name="issue"/> DELETES what the sheet held,
    /// rather than filling it in.
    /// </summary>
    private static bool DropsValue(CellIssue issue) =>
        issue.Severity == CellIssueSeverity.Warning
        && issue.ProblemKey is "import.warn.cost-ignored" or "import.warn.expiry-days-ignored";

    /// <summary>
    /// Patches one model-keyed column. The two sentinel texts clear the pack
    /// or the variant link whatever the column.
    /// </summary>
    internal static ProductImportRow Set(ProductImportRow row, string column, string text) => text switch
    {
        "(pack skipped)" => ClearPack(row),
        "(plain product)" => row with
        {
            ParentSku = string.Empty,
            VariantKey = string.Empty,
            VariantPairs = []
        },
        _ => column switch
        {
            "receipt_name" => row with { ReceiptName = text },
            "description" => row with { Description = text },
            "unit" => row with { UnitCode = text },
            "price_tax_inclusive" => row with { PriceTaxInclusive = YesNo(text) },
            "cost" => row with { Cost = null },
            "min_selling_price" => row with { MinSellingPrice = null },
            "markup_percent" => row with { MarkupBasisPoints = null },
            "opening_qty" => row with { OpeningQuantity = null },
            "sku" => row with { Sku = text },
            "barcode" => row with { Barcode = text },
            "barcodes_extra" => row with { BarcodesExtra = Items(text) },
            "type" => row with { Type = text.Length == 0 ? null : ProductType.Stocked },
            "category" => row with { Category = text },
            "brand" => row with { Brand = text },
            "tax_group" => row with { TaxGroup = text },
            "tags" => row with { Tags = Items(text) },
            "is_weighed" => row with { IsWeighed = YesNo(text) },
            "is_loose_sale_allowed" => row with { IsLooseSaleAllowed = YesNo(text) },
            "price_change_allowed" => row with { PriceChangeAllowed = YesNo(text) },
            "discount_prohibited" => row with { DiscountProhibited = YesNo(text) },
            "is_favourite" => row with { IsFavourite = YesNo(text) },
            "tile_colour" => row with { TileColour = text },
            "kitchen_name" => row with { KitchenName = text },
            "reorder_minimum" => row with { ReorderMinimum = null },
            "reorder_point" => row with { ReorderPoint = null },
            "reorder_quantity" => row with { ReorderQuantity = null },
            "returnable_to_supplier" => row with { ReturnableToSupplier = YesNo(text) },
            "batch_tracked" => row with { BatchTracked = YesNo(text) },
            "expiry_tracked" => row with { ExpiryTracked = YesNo(text) },
            "expiry_return_days" => row with { ExpiryReturnDays = null },
            "expiry_discount_days" => row with { ExpiryDiscountDays = null },
            "on_expiry" => row with { OnExpiry = text.Length == 0 ? null : ExpiryAction.Block },
            "serial_capture" => row with { SerialCapture = text.Length == 0 ? null : SerialCaptureMode.Off },
            "device_type" => row with { DeviceType = null },
            "warranty_months" => row with { WarrantyMonths = null },
            "warranty_terms" => row with { WarrantyTerms = text },
            "generic_name" => row with { GenericName = text },
            "salt_composition" => row with { SaltComposition = text },
            "strength" => row with { Strength = text },
            "dosage_form" => row with { DosageForm = text },
            "shelf_location" => row with { ShelfLocation = text },
            "storage_conditions" => row with { StorageConditions = text },
            "medicine" => row with { Medicine = YesNo(text) },
            "mrp" => row with { Mrp = null },
            "product_code" => row with { ProductCode = text },
            "pack_cost" => row with { PackCost = null },
            "pack_is_sold" => row with { PackIsSold = YesNo(text) },
            "pack_is_bought" => row with { PackIsBought = YesNo(text) },
            "pack_default_sell" => row with { PackDefaultSell = YesNo(text) },
            "pack_default_buy" => row with { PackDefaultBuy = YesNo(text) },
            "pack_barcode" => row with { PackBarcode = text },
            "parent_sku" => row with { ParentSku = text },
            _ => row
        }
    };

    /// <summary>
    /// Blanks every pack column — "remove this pack" is what the shopkeeper
    /// means when every pack cell is empty.
    /// </summary>
    private static ProductImportRow ClearPack(ProductImportRow row) => row with
    {
        HasPackData = false,
        PackUnit = string.Empty,
        PackFactor = null,
        PackSellPrice = null,
        PackCost = null,
        PackIsSold = null,
        PackIsBought = null,
        PackDefaultSell = null,
        PackDefaultBuy = null,
        PackBarcode = string.Empty
    };

    /// <summary>
    /// Reads a substituted yes/no answer: the canonical "yes" or "no", and
    /// null for anything else.
    /// </summary>
    private static bool? YesNo(string text) => text switch
    {
        "yes" => true,
        "no" => false,
        _ => null
    };

    /// <summary>
    /// Splits a '|'-packed item column back into a list, tolerating the empty
    /// cell an emptied field leaves behind.
    /// </summary>
    private static string[] Items(string text) =>
        text.Length == 0
            ? []
            : [.. text.Split('|', StringSplitOptions.RemoveEmptyEntries)];
}
