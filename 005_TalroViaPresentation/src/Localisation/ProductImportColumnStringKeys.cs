namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The products import template's column headers, <c>products.import.column.*</c> - the
/// headers every spreadsheet program creates on people's machines. Resource KEYS, never
/// resource strings: they drive the word matching the contract found columns by, so an
/// untranslated one could only stand in English. English stays the last-resort fallback,
/// in the resource strings file.
///
/// Each key belongs to a CANONICAL column name - the spelling
/// <c>DocumentColumn.Canonical</c> settles on after its folding - so
/// <see cref="Of"/> serves the template generator and the writer's message resolver, the
/// two surfaces that put a column's heading in front of people. The product's own field
/// words, too - a SKU, a reorder point, a serial capture - ride the existing
/// <c>product.*</c> and <c>forms.product.*</c> keys, since they say the same thing
/// wherever they show.
/// </summary>
public static class ProductImportColumnStringKeys
{
    /// <summary>The key the column canonical name stands for, or null for a name the import doesn't know.</summary>
    public static ResourceKey? Of(string columnName)
    {
        // A null name throws here rather than returning null, so null means only "a name the
        // import doesn't know", never "no name given".
        ArgumentNullException.ThrowIfNull(columnName);
        // The lookup ignores case (the map uses StringComparer.OrdinalIgnoreCase), so "SKU", "Sku"
        // and "sku" all find the Sku key; a name missing from ByColumn gives null, and callers
        // must handle that.
        return ByColumn.TryGetValue(columnName, out var key) ? key : null;
    }

    // ---- The required pair ---------------------------------------------------
    public static readonly ResourceKey Name = ResourceKey.For("products.import.column.name");
    /// <summary>
    /// Every column key below must also have an entry in ByColumn, keyed by its snake_case column
    /// name; a field added here but left out of the map makes Of return null for that column.
    /// </summary>
    public static readonly ResourceKey ReceiptName = ResourceKey.For("products.import.column.receipt_name");
    public static readonly ResourceKey Description = ResourceKey.For("products.import.column.description");
    public static readonly ResourceKey Unit = ResourceKey.For("products.import.column.unit");
    public static readonly ResourceKey Price = ResourceKey.For("products.import.column.price");
    public static readonly ResourceKey PriceTaxInclusive = ResourceKey.For("products.import.column.price_tax_inclusive");
    public static readonly ResourceKey Cost = ResourceKey.For("products.import.column.cost");
    public static readonly ResourceKey MinSellingPrice = ResourceKey.For("products.import.column.min_selling_price");
    public static readonly ResourceKey MarkupPercent = ResourceKey.For("products.import.column.markup_percent");
    public static readonly ResourceKey OpeningQty = ResourceKey.For("products.import.column.opening_qty");

    // ---- Identification ------------------------------------------------------
    public static readonly ResourceKey Sku = ResourceKey.For("products.import.column.sku");
    /// <summary>
    /// The column name in ByColumn and the last segment of the key match letter for letter, e.g.
    /// "barcode" maps to products.import.column.barcode, and a renamed key should keep that
    /// pairing.
    /// </summary>
    public static readonly ResourceKey Barcode = ResourceKey.For("products.import.column.barcode");
    public static readonly ResourceKey BarcodesExtra = ResourceKey.For("products.import.column.barcodes_extra");

    // ---- Classification ------------------------------------------------------
    public static readonly ResourceKey Type = ResourceKey.For("products.import.column.type");
    public static readonly ResourceKey Category = ResourceKey.For("products.import.column.category");
    public static readonly ResourceKey Brand = ResourceKey.For("products.import.column.brand");
    public static readonly ResourceKey TaxGroup = ResourceKey.For("products.import.column.tax_group");
    public static readonly ResourceKey Tags = ResourceKey.For("products.import.column.tags");

    // ---- Selling rules -------------------------------------------------------
    public static readonly ResourceKey IsWeighed = ResourceKey.For("products.import.column.is_weighed");
    public static readonly ResourceKey IsLooseSaleAllowed = ResourceKey.For("products.import.column.is_loose_sale_allowed");
    public static readonly ResourceKey PriceChangeAllowed = ResourceKey.For("products.import.column.price_change_allowed");
    public static readonly ResourceKey DiscountProhibited = ResourceKey.For("products.import.column.discount_prohibited");
    public static readonly ResourceKey IsFavourite = ResourceKey.For("products.import.column.is_favourite");
    public static readonly ResourceKey TileColour = ResourceKey.For("products.import.column.tile_colour");
    public static readonly ResourceKey KitchenName = ResourceKey.For("products.import.column.kitchen_name");

    // ---- Reorder -------------------------------------------------------------
    public static readonly ResourceKey ReorderMinimum = ResourceKey.For("products.import.column.reorder_minimum");
    public static readonly ResourceKey ReorderPoint = ResourceKey.For("products.import.column.reorder_point");
    public static readonly ResourceKey ReorderQuantity = ResourceKey.For("products.import.column.reorder_quantity");
    public static readonly ResourceKey ReturnableToSupplier = ResourceKey.For("products.import.column.returnable_to_supplier");

    // ---- Batch and expiry ----------------------------------------------------
    public static readonly ResourceKey BatchTracked = ResourceKey.For("products.import.column.batch_tracked");
    public static readonly ResourceKey ExpiryTracked = ResourceKey.For("products.import.column.expiry_tracked");
    public static readonly ResourceKey ExpiryReturnDays = ResourceKey.For("products.import.column.expiry_return_days");
    public static readonly ResourceKey ExpiryDiscountDays = ResourceKey.For("products.import.column.expiry_discount_days");
    public static readonly ResourceKey OnExpiry = ResourceKey.For("products.import.column.on_expiry");

    // ---- Serial and warranty -------------------------------------------------
    public static readonly ResourceKey SerialCapture = ResourceKey.For("products.import.column.serial_capture");
    public static readonly ResourceKey WarrantyMonths = ResourceKey.For("products.import.column.warranty_months");
    public static readonly ResourceKey WarrantyTerms = ResourceKey.For("products.import.column.warranty_terms");

    // ---- The facility tracks -------------------------------------------------
    public static readonly ResourceKey GenericName = ResourceKey.For("products.import.column.generic_name");
    public static readonly ResourceKey SaltComposition = ResourceKey.For("products.import.column.salt_composition");
    public static readonly ResourceKey Strength = ResourceKey.For("products.import.column.strength");
    public static readonly ResourceKey DosageForm = ResourceKey.For("products.import.column.dosage_form");
    public static readonly ResourceKey ShelfLocation = ResourceKey.For("products.import.column.shelf_location");
    public static readonly ResourceKey ProductCode = ResourceKey.For("products.import.column.product_code");
    /// <summary>
    /// The pack_* columns describe one pack level each; their headings are looked up one by one, so
    /// every pack_* name needs its own map entry.
    /// </summary>
    public static readonly ResourceKey PackUnit = ResourceKey.For("products.import.column.pack_unit");
    public static readonly ResourceKey PackFactor = ResourceKey.For("products.import.column.pack_factor");
    public static readonly ResourceKey PackSellPrice = ResourceKey.For("products.import.column.pack_sell_price");
    public static readonly ResourceKey PackCost = ResourceKey.For("products.import.column.pack_cost");
    public static readonly ResourceKey PackIsSold = ResourceKey.For("products.import.column.pack_is_sold");
    public static readonly ResourceKey PackIsBought = ResourceKey.For("products.import.column.pack_is_bought");
    public static readonly ResourceKey PackDefaultSell = ResourceKey.For("products.import.column.pack_default_sell");
    public static readonly ResourceKey PackDefaultBuy = ResourceKey.For("products.import.column.pack_default_buy");
    public static readonly ResourceKey PackBarcode = ResourceKey.For("products.import.column.pack_barcode");

    // ---- Variation -----------------------------------------------------------
    public static readonly ResourceKey ParentSku = ResourceKey.For("products.import.column.parent_sku");
    public static readonly ResourceKey VariantKey = ResourceKey.For("products.import.column.variant_key");

    // ---- The service facilities ----------------------------------------------
    public static readonly ResourceKey DeviceType = ResourceKey.For("products.import.column.device_type");
    public static readonly ResourceKey StorageConditions = ResourceKey.For("products.import.column.storage_conditions");

    // ---- The rest ------------------------------------------------------------
    public static readonly ResourceKey Mrp = ResourceKey.For("products.import.column.mrp");
    public static readonly ResourceKey Picture = ResourceKey.For("products.import.column.picture");
    public static readonly ResourceKey Medicine = ResourceKey.For("products.import.column.medicine");

    /// <summary>
    /// Canonical column name to key, matched the CONTRACT's way - folded, ordinal - so
    /// the header in front of the operator is spelled exactly the way the reader matches
    /// it, and every alias the reader accepts for a column has its key slot here too
    /// (<c>DocumentColumn.Aliases</c>).
    /// </summary>
    private static readonly Dictionary<string, ResourceKey> ByColumn = new(StringComparer.OrdinalIgnoreCase)
    {
        ["name"] = Name,
        ["receipt_name"] = ReceiptName,
        ["description"] = Description,
        ["unit"] = Unit,
        ["price"] = Price,
        ["price_tax_inclusive"] = PriceTaxInclusive,
        ["cost"] = Cost,
        ["min_selling_price"] = MinSellingPrice,
        ["markup_percent"] = MarkupPercent,
        ["opening_qty"] = OpeningQty,
        ["sku"] = Sku,
        ["barcode"] = Barcode,
        ["barcodes_extra"] = BarcodesExtra,
        ["type"] = Type,
        ["category"] = Category,
        ["brand"] = Brand,
        ["tax_group"] = TaxGroup,
        ["tags"] = Tags,
        ["is_weighed"] = IsWeighed,
        ["is_loose_sale_allowed"] = IsLooseSaleAllowed,
        ["price_change_allowed"] = PriceChangeAllowed,
        ["discount_prohibited"] = DiscountProhibited,
        ["is_favourite"] = IsFavourite,
        ["tile_colour"] = TileColour,
        ["kitchen_name"] = KitchenName,
        ["reorder_minimum"] = ReorderMinimum,
        ["reorder_point"] = ReorderPoint,
        ["reorder_quantity"] = ReorderQuantity,
        ["returnable_to_supplier"] = ReturnableToSupplier,
        ["batch_tracked"] = BatchTracked,
        ["expiry_tracked"] = ExpiryTracked,
        ["expiry_return_days"] = ExpiryReturnDays,
        ["expiry_discount_days"] = ExpiryDiscountDays,
        ["on_expiry"] = OnExpiry,
        ["serial_capture"] = SerialCapture,
        ["warranty_months"] = WarrantyMonths,
        ["warranty_terms"] = WarrantyTerms,
        ["generic_name"] = GenericName,
        ["salt_composition"] = SaltComposition,
        ["strength"] = Strength,
        ["dosage_form"] = DosageForm,
        ["shelf_location"] = ShelfLocation,
        ["product_code"] = ProductCode,
        ["pack_unit"] = PackUnit,
        ["pack_factor"] = PackFactor,
        ["pack_sell_price"] = PackSellPrice,
        ["pack_cost"] = PackCost,
        ["pack_is_sold"] = PackIsSold,
        ["pack_is_bought"] = PackIsBought,
        ["pack_default_sell"] = PackDefaultSell,
        ["pack_default_buy"] = PackDefaultBuy,
        ["pack_barcode"] = PackBarcode,
        ["parent_sku"] = ParentSku,
        ["variant_key"] = VariantKey,
        ["device_type"] = DeviceType,
        ["storage_conditions"] = StorageConditions,
        ["mrp"] = Mrp,
        ["picture"] = Picture,
        ["medicine"] = Medicine,
    };
}
