/*
 * The preset label layouts, numbered 1 to 22. ShelfEdge is 14 here but 2 in LabelTemplateKind, so
 * the two types are not interchangeable by value, even where their names agree.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelFormat
{
    Classic = 1,
    PriceFirst = 2,
    ShopName = 3,
    BrandFirst = 4,
    MrpAndPrice = 5,
    BarcodeOnly = 6,
    NoPrice = 7,
    QrCode = 8,
    Pharmacy = 9,
    ExpiryFirst = 10,
    Warranty = 11,
    Garment = 12,
    BigBox = 13,
    ShelfEdge = 14,
    PriceTag = 15,
    SizeCode = 16,
    SizeWords = 17,
    Promotion = 18,
    Electronics = 19,
    Phone = 20,
    WeighedItem = 21,
    BatchExpiry = 22,
}
