using System;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// A label's subject and the trimmings: product, batch, logo.
/// </summary>
[EditionFeature(Feature.LabelDesigner)]
public readonly record struct LabelSubject(
    Product Product,
    string Barcode,
    BarcodeSymbology Symbology,
    Batch? Batch = null,
    string CategoryName = "",
    string BusinessName = "",
    MonochromeBitmap? Logo = null,
    string Brand = "",
    string Warranty = "",
    string ShopPhone = "",
    string GenericName = "",
    string VariantWords = "",
    LabelLevel? Level = null,
    string SizeCode = "",
    string SizeName = "",
    LabelPromotion? Promotion = null,
    LabelDevice? Device = null,
    string SizeAttributeName = "",
    string MainProductName = "",
    WeighedLabel? Weighed = null);

/// <summary>
/// A serial-tracked product's label money and code.
/// </summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed record LabelDevice(
    Guid SerialUid,
    string? Code,
    UnitFactsCopy Facts,
    Money? Price,
    Money? MinPrice = null);
