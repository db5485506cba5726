/*
 * What a label left out. The names run as in LabelShownField up to ShopPhone, and then the numbers
 * part: Qr, Line and Barcode appear only here. As a result, Size is 20 here but 17 there, so
 * convert by name, not by value.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelLeftOutKind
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
    Qr = 17,
    Line = 18,
    Barcode = 19,
    Size = 20,
    PromoPrice = 21,
    PromoOff = 22,
    PromoUntil = 23,
    Imei = 24,
    Serial = 25,
    DeviceFacts = 26,
    NetWeight = 27,
    PricePerKg = 28,
    PackedOn = 29,
    BestBefore = 30,
}
