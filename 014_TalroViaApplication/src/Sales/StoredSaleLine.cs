namespace TalroVia.Application.Sales;

using TalroVia.Core.Quantities;

/// <summary>
/// One sale line as read back from persistence. <see cref="RebuiltUnit"/>
/// is the <see cref="Unit"/> rebuilt from <see cref="UnitCode"/> and
/// <see cref="UnitPlaces"/>.
/// </summary>
public sealed record StoredSaleLine(
    long LineNo,
    Guid ProductUid,
    string ProductName,
    string Sku,
    string UnitCode,
    int UnitPlaces,
    long QuantityScaled,
    long UnitPriceScaled,
    long DiscountScaled,
    long InvoiceDiscountScaled,
    long GroupDiscountScaled,
    long NetScaled,
    long TaxScaled,
    long GrossScaled,
    Guid? BatchUid,
    string? BatchNo,
    Guid? SerialUid,
    string? SerialNo,
    string? Imei2,
    int? WarrantyMonths,
    IReadOnlyList<StoredSaleTax> Taxes,
    Unit RebuiltUnit = null!,
    StoredLinePromotion? Promotion = null,
    long PromotionDiscountScaled = 0,
    // The MRP captured on the sale line; null when none was recorded.
    long? MrpScaled = null);
