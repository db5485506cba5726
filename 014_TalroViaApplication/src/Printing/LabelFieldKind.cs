/*
 * Every field a label can carry, numbered 1 to 33 with no gaps. Its names and numbers differ from
 * LabelShownField and LabelLeftOutKind, so a value here cannot be cast straight into either of
 * them.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelFieldKind
{
    ProductName = 1,
    ProductNameUrdu = 2,
    ShortName = 3,
    Sku = 4,
    Barcode = 5,
    SellingPrice = 6,
    MaximumRetailPrice = 7,
    VariantAttributes = 8,
    CustomLine = 9,
    Batch = 10,
    ExpiryDate = 11,
    ManufactureDate = 12,
    PackedDate = 13,
    Weight = 14,
    Unit = 15,
    Category = 16,
    BusinessName = 17,
    BusinessLogo = 18,
    Brand = 19,
    Warranty = 20,
    GenericName = 21,
    ShopPhone = 22,
    Qr = 23,
    SizeCode = 24,
    SizeName = 25,
    PromotionPrice = 26,
    PromotionOff = 27,
    PromotionUntil = 28,
    DeviceImei = 29,
    DeviceSerial = 30,
    DeviceFacts = 31,
    PricePerKg = 32,
    BestBefore = 33,
}
