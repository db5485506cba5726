/*
 * Holds one internal string constant per column the product import knows, each the lowercase,
 * underscore-joined header text for that column. Code in the assembly refers to a column through
 * these constants instead of retyping the text. Because the class is internal, the only place
 * outside the assembly that can read these names is the test assembly named in the
 * InternalsVisibleTo attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One name per column the import knows — shared by the reader, the
/// validator and every upsert/projector, so a misspelled column cannot drift out of sync at
/// one of those sites while still compiling. The Kind/Group type names ride on ProductImportColumn
/// and ProductImportColumnGroup themselves, so they say the same thing at every site already.</summary>
[EditionFeature(Feature.BulkImportWithPreview)]
internal static class ProductImportColumnNames
{
	/// <summary>
	/// Each value is the exact header text, so editing one changes the header that matches at every
	/// site using the constant. A header naming a column the import does not know gets the whole
	/// file refused rather than skipped.
	/// </summary>
	internal const string Name = "name";
	internal const string ReceiptName = "receipt_name";
	internal const string Description = "description";
	/// <summary>
	/// The constants unit, category, brand and tax_group share their names with the Unit, Category,
	/// Brand and TaxGroup kinds of ProductImportColumnKind. Of these, a category is resolved by
	/// name when the import saves, not from the preview snapshot.
	/// </summary>
	internal const string Unit = "unit";
	internal const string Price = "price";
	internal const string PriceTaxInclusive = "price_tax_inclusive";
	internal const string Cost = "cost";
	internal const string MinSellingPrice = "min_selling_price";
	internal const string MarkupPercent = "markup_percent";
	internal const string OpeningQty = "opening_qty";
	internal const string Sku = "sku";
	internal const string Barcode = "barcode";
	internal const string BarcodesExtra = "barcodes_extra";
	internal const string Type = "type";
	internal const string Category = "category";
	internal const string Brand = "brand";
	internal const string TaxGroup = "tax_group";
	internal const string Tags = "tags";
	internal const string IsWeighed = "is_weighed";
	internal const string IsLooseSaleAllowed = "is_loose_sale_allowed";
	internal const string PriceChangeAllowed = "price_change_allowed";
	internal const string DiscountProhibited = "discount_prohibited";
	internal const string IsFavourite = "is_favourite";
	internal const string TileColour = "tile_colour";
	internal const string KitchenName = "kitchen_name";
	internal const string ReorderMinimum = "reorder_minimum";
	internal const string ReorderPoint = "reorder_point";
	internal const string ReorderQuantity = "reorder_quantity";
	internal const string ReturnableToSupplier = "returnable_to_supplier";
	internal const string BatchTracked = "batch_tracked";
	internal const string ExpiryTracked = "expiry_tracked";
	internal const string ExpiryReturnDays = "expiry_return_days";
	internal const string ExpiryDiscountDays = "expiry_discount_days";
	internal const string OnExpiry = "on_expiry";
	internal const string SerialCapture = "serial_capture";
	internal const string WarrantyMonths = "warranty_months";
	internal const string WarrantyTerms = "warranty_terms";
	internal const string GenericName = "generic_name";
	internal const string SaltComposition = "salt_composition";
	internal const string Strength = "strength";
	internal const string DosageForm = "dosage_form";
	internal const string ShelfLocation = "shelf_location";
	internal const string ProductCode = "product_code";
	/// <summary>
	/// These nine pack_ columns belong together with the Packs group and gate. The workbook reads
	/// pack_unit through pack_factor, which stands beside it.
	/// </summary>
	internal const string PackUnit = "pack_unit";
	internal const string PackFactor = "pack_factor";
	internal const string PackSellPrice = "pack_sell_price";
	internal const string PackCost = "pack_cost";
	internal const string PackIsSold = "pack_is_sold";
	internal const string PackIsBought = "pack_is_bought";
	internal const string PackDefaultSell = "pack_default_sell";
	internal const string PackDefaultBuy = "pack_default_buy";
	internal const string PackBarcode = "pack_barcode";
	/// <summary>
	/// In the workbook, the parent column is required on a variant row whose parent is not yet in
	/// the file.
	/// </summary>
	internal const string ParentSku = "parent_sku";
	internal const string VariantKey = "variant_key";
	internal const string DeviceType = "device_type";
	internal const string StorageConditions = "storage_conditions";
	internal const string Mrp = "mrp";
	internal const string Picture = "picture";
	internal const string Medicine = "medicine";
}
