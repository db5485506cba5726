/*
 * The fields a label showed, numbered 1 to 27. Size is 17 here but 20 in LabelLeftOutKind, which
 * also has Qr, Line and Barcode, so map between the two by name.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelShownField
{
    Name = 1,
    Price = 2,
    Mrp = 3,
    ShopName = 4,
    Logo = 5,
    Sku = 6,
    Variant = 7,
    Batch = 8,
    Expiry = 9,
    Manufactured = 10,
    Unit = 11,
    Brand = 12,
    Category = 13,
    Warranty = 14,
    GenericName = 15,
    ShopPhone = 16,
    Size = 17,
    PromoPrice = 18,
    PromoOff = 19,
    PromoUntil = 20,
    Imei = 21,
    Serial = 22,
    DeviceFacts = 23,
    NetWeight = 24,
    PricePerKg = 25,
    PackedOn = 26,
    BestBefore = 27,
}
