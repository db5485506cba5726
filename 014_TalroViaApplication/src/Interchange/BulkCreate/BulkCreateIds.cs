/*
 * Holds the string ids that name each column of the bulk create sheet. The constant names and the
 * stored ids do not always match, so code that reads or writes sheet data must compare against the
 * id strings, not the constant names. The box, carton and strip ids each come in size, price,
 * barcode and stock forms, the same four parts that BulkCreatePackPart names.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>The column ids of the bulk create sheet.</summary>
[EditionFeature(Feature.JsonImportExport)]
public static class BulkCreateIds
{
    public const string Name = "name";
    public const string Price = "price";
    public const string Unit = "unit";
    public const string Barcode = "barcode";
    public const string Sku = "sku";
    public const string Category = "category";
    public const string Brand = "brand";
    public const string Cost = "cost";
    public const string MinSellingPrice = "min_selling_price";
    public const string Profit = "profit";
    public const string PriceTaxInclusive = "price_tax_inclusive";
    /// <summary>
    /// The id is tax_group, although the constant is named for a percent.
    /// </summary>
    public const string TaxPercent = "tax_group";
    public const string ReorderMinimum = "reorder_minimum";
    public const string ReorderPoint = "reorder_point";
    public const string ReorderQuantity = "reorder_quantity";
    /// <summary>
    /// These two stock ids end in _qty, while the pack stock ids below end in _stock.
    /// </summary>
    public const string OpeningStock = "opening_qty";
    public const string Bought = "bought_qty";
    /// <summary>
    /// The Kind constant maps to the id type.
    /// </summary>
    public const string Kind = "type";
    public const string Mrp = "mrp";
    /// <summary>
    /// Neither of these two ids repeats its constant name.
    /// </summary>
    public const string SerialElectronics = "serial_capture";
    public const string DeviceTypeId = "device_type";
    public const string BatchTracked = "batch_tracked";
    public const string ExpiryTracked = "expiry_tracked";
    public const string BoxSize = "box_size";
    public const string BoxPrice = "box_price";
    public const string BoxBarcode = "box_barcode";
    public const string BoxStock = "box_stock";
    public const string CartonStock = "carton_stock";
    public const string CartonSize = "carton_size";
    public const string CartonPrice = "carton_price";
    public const string CartonBarcode = "carton_barcode";
    public const string StripSize = "strip_size";
    public const string StripPrice = "strip_price";
    public const string StripBarcode = "strip_barcode";
    public const string StripStock = "strip_stock";
    public const string Medicine = "medicine";
    public const string PriceChangeAllowed = "price_change_allowed";
    public const string GenericName = "generic_name";
    public const string Strength = "strength";
    public const string DosageForm = "dosage_form";
    public const string Options = "options";
}
