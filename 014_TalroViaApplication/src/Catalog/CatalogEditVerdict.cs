namespace TalroVia.Application.Catalog;

/// <summary>What a product create, edit, archive or barcode command came to.</summary>
public enum CatalogEditVerdict
{
    /// <summary>The change was written.</summary>
    Applied,

    /// <summary>Nothing differed from what is stored, so nothing was written.</summary>
    NoChange,

    /// <summary>No product has the uid.</summary>
    UnknownProduct,

    /// <summary>The unit code names no unit.</summary>
    UnknownUnit,

    /// <summary>The category, brand or tax group named does not exist.</summary>
    UnknownClassification,

    /// <summary>A field the product must have is empty.</summary>
    MandatoryFieldMissing,

    /// <summary>Another product already holds the SKU.</summary>
    SkuTaken,

    /// <summary>Another product or pack already holds the barcode.</summary>
    BarcodeTaken,

    /// <summary>The barcode cannot be carried by its symbology.</summary>
    BarcodeUnencodable,

    /// <summary>The barcode is still in use and cannot be removed.</summary>
    InUse,

    /// <summary>The barcode prefix has no sequence to number from.</summary>
    BarcodeSequenceUnavailable,

    /// <summary>The barcode prefix's sequence has no numbers left.</summary>
    BarcodeSequenceExhausted,

    /// <summary>The label code is not a valid code.</summary>
    LabelCodeInvalid,

    /// <summary>Another product already holds the label code.</summary>
    LabelCodeTaken,

    /// <summary>A price is below zero.</summary>
    PriceNegative,

    /// <summary>The selling price is below the product's minimum.</summary>
    PriceBelowMinimum,

    /// <summary>The selling price is above the MRP.</summary>
    PriceAboveMrp,

    /// <summary>The actor may not set the cost.</summary>
    CostNotPermitted,

    /// <summary>A product cannot be both a medicine and serial-tracked.</summary>
    MedicineAndSerialExclusive,

    /// <summary>Medicine details are filled on a product that is no medicine.</summary>
    MedicineDetailsPresent,

    /// <summary>A warranty cover is not valid.</summary>
    WarrantyCoverInvalid,

    /// <summary>The tracking flags cannot change once stock has moved.</summary>
    TrackingFlagLocked,

    /// <summary>The unit cannot change once stock has moved.</summary>
    UnitLockedByStock,

    /// <summary>The product's pack levels stop the unit, type or serial capture from changing.</summary>
    PacksBlockChange,

    /// <summary>No pack level has the uid.</summary>
    PackNotFound,

    /// <summary>The pack level is archived.</summary>
    PackArchived,

    /// <summary>The product is already archived.</summary>
    AlreadyArchived,

    /// <summary>The product still holds stock and cannot be archived.</summary>
    CannotArchiveWithStock,

    /// <summary>The product holds stock; archiving it needs the operator's confirmation.</summary>
    NeedsConfirmationWithStock,

    /// <summary>The parent's own stock has not been distributed to its variants.</summary>
    VariantStockNotDistributed,

    /// <summary>The product is no device a trade-in can take.</summary>
    NotATradeInDevice,

    /// <summary>The edition's product limit is reached.</summary>
    ProductLimitReached,
}
