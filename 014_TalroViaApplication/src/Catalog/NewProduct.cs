/*
 * Immutable record holding the values that describe one catalog product. Only Name, Price and
 * UnitCode must be set in the object initializer. Every other property has a default: an empty
 * string, an empty list, null, false, or a fixed enum member.
 */
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public sealed record NewProduct
{
    /// <summary>
    /// Because of required, an initializer that leaves out Name, Price or UnitCode does not
    /// compile.
    /// </summary>
    public required string Name { get; init; }

    public required Money Price { get; init; }

    public required string UnitCode { get; init; }

    /// <summary>
    /// Optional text fields start as empty strings rather than null, so a reader that never set
    /// them sees "".
    /// </summary>
    public string NameUrdu { get; init; } = string.Empty;

    public string ReceiptName { get; init; } = string.Empty;

    public bool PriceIsTaxInclusive { get; init; }

    /// <summary>
    /// Null here means no cost price was given, which is distinct from a zero amount.
    /// </summary>
    public Money? CostPrice { get; init; }

    public string Sku { get; init; } = string.Empty;

    public string ProductCode { get; init; } = string.Empty;

    public Guid? CategoryUid { get; init; }

    public Guid? BrandUid { get; init; }

    public Guid? TaxGroupUid { get; init; }

    public ProductType Type { get; init; } = ProductType.Stocked;

    public bool IsWeighed { get; init; }

    /// <summary>
    /// Record equality compares this list and the Image array by reference, so two instances with
    /// equal contents but separate collections are not equal.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    public string Barcode { get; init; } = string.Empty;

    public bool IsIncomplete { get; init; }

    public string Description { get; init; } = string.Empty;

    public string KitchenName { get; init; } = string.Empty;

    public bool IsLooseSaleAllowed { get; init; }

    public int? MarkupBasisPoints { get; init; }

    public Money? MinSellingPrice { get; init; }

    /// <summary>Maximum retail price.</summary>
    public Money? Mrp { get; init; }

    /// <summary>
    /// Nullable bool with three states: null (not stated), true, or false.
    /// </summary>
    public bool? PriceChangeAllowed { get; init; }

    public bool DiscountProhibited { get; init; }

    public bool IsFavourite { get; init; }

    public string TileColour { get; init; } = string.Empty;

    /// <summary>
    /// A picture of the item, as raw image bytes.
    /// </summary>
    public byte[]? Image { get; init; }

    /// <summary>
    /// Nothing in the record ties this media type to Image; either can be set without the other.
    /// </summary>
    public string ImageMediaType { get; init; } = string.Empty;

    // Perishables
    public bool ExpiryTracked { get; init; }
    public bool BatchTracked { get; init; }
    public int? ExpiryReturnDays { get; init; }
    public int? ExpiryDiscountDays { get; init; }
    /// <summary>
    /// Unless set, OnExpiry is WarnAndAllow.
    /// </summary>
    public ExpiryAction OnExpiry { get; init; } = ExpiryAction.WarnAndAllow;
    public bool ReturnableToSupplier { get; init; }

    // Warranty & service
    public IReadOnlyList<WarrantyCover> WarrantyCovers { get; init; } = [];
    public string WarrantyTerms { get; init; } = string.Empty;
    public SerialCaptureMode SerialCaptureMode { get; init; } = SerialCaptureMode.Off;
    public DeviceType DeviceType { get; init; } = DeviceType.None;

    // Pharmacy
    public string GenericName { get; init; } = string.Empty;
    public string SaltComposition { get; init; } = string.Empty;
    public string Strength { get; init; } = string.Empty;
    public string DosageForm { get; init; } = string.Empty;
    public string StorageConditions { get; init; } = string.Empty;
    public bool? IsMedicine { get; init; }
    public string ShelfLocation { get; init; } = string.Empty;
}
