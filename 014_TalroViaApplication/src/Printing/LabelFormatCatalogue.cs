using System.Collections.ObjectModel;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// What every label format in the catalogue is, gathered in one place.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelFormatCatalogue
{
    /// <summary>
    /// The rows are written in millimetres and read by Of through a linear search, so each
    /// LabelFormat should appear once. A second row for the same format would never be returned,
    /// because the first match wins. A format in LabelFormats.InOrder with no row here makes All
    /// throw when the class is first used.
    /// </summary>
    private static readonly IReadOnlyList<LabelFormatInfo> Infos =
    [
        // Label            Width Height Default fields                                          Optional fields                                  HasBarcode Qr     Shelf  CodeValue             NameMode
        Info(LabelFormat.Classic,     30, 19, [LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Logo, LabelShownField.Sku, LabelShownField.Variant, LabelShownField.Brand, LabelShownField.Unit]),
        Info(LabelFormat.PriceFirst,  30, 19, [LabelShownField.Price, LabelShownField.Name],
            [LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Sku, LabelShownField.Variant, LabelShownField.Unit]),
        Info(LabelFormat.ShopName,    38, 25, [LabelShownField.ShopName, LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Logo, LabelShownField.ShopPhone, LabelShownField.Sku, LabelShownField.Mrp, LabelShownField.Variant]),
        Info(LabelFormat.BrandFirst,  38, 25, [LabelShownField.Brand, LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Variant, LabelShownField.Mrp, LabelShownField.Sku, LabelShownField.ShopName]),
        Info(LabelFormat.MrpAndPrice, 38, 25, [LabelShownField.Name, LabelShownField.Mrp, LabelShownField.Price],
            [LabelShownField.ShopName, LabelShownField.Sku, LabelShownField.Variant]),
        Info(LabelFormat.BarcodeOnly, 30, 15, [LabelShownField.Name],
            [LabelShownField.Price, LabelShownField.Sku, LabelShownField.ShopName]),
        Info(LabelFormat.NoPrice,     38, 25, [LabelShownField.Name, LabelShownField.Sku],
            [LabelShownField.ShopName, LabelShownField.Brand, LabelShownField.Variant, LabelShownField.Category, LabelShownField.Unit], codeValue: LabelCodeValue.Sku),
        Info(LabelFormat.QrCode,      38, 25, [LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Brand, LabelShownField.Variant, LabelShownField.Sku, LabelShownField.Mrp, LabelShownField.ShopName], hasBarcode: false, isQr: true),
        Info(LabelFormat.Pharmacy,    38, 25, [LabelShownField.Name, LabelShownField.Batch, LabelShownField.Expiry, LabelShownField.Mrp],
            [LabelShownField.ShopName, LabelShownField.GenericName, LabelShownField.Manufactured, LabelShownField.Price, LabelShownField.Sku, LabelShownField.Unit]),
        Info(LabelFormat.ExpiryFirst, 38, 25, [LabelShownField.Expiry, LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Batch, LabelShownField.Manufactured, LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Sku]),
        Info(LabelFormat.Warranty,    38, 25, [LabelShownField.Name, LabelShownField.Warranty, LabelShownField.Price],
            [LabelShownField.Brand, LabelShownField.Variant, LabelShownField.Sku, LabelShownField.ShopName, LabelShownField.ShopPhone]),
        Info(LabelFormat.Electronics, 50, 25, [LabelShownField.Name, LabelShownField.Variant, LabelShownField.Serial, LabelShownField.Price],
            [LabelShownField.Brand, LabelShownField.Imei, LabelShownField.Warranty, LabelShownField.DeviceFacts, LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Sku], nameMode: LabelNameMode.MainProduct),
        Info(LabelFormat.Phone,       50, 25, [LabelShownField.Name, LabelShownField.Variant, LabelShownField.Imei, LabelShownField.DeviceFacts, LabelShownField.Price],
            [LabelShownField.Brand, LabelShownField.Serial, LabelShownField.Warranty, LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Sku]),
        Info(LabelFormat.Garment,     38, 25, [LabelShownField.Name, LabelShownField.Variant, LabelShownField.Price],
            [LabelShownField.ShopName, LabelShownField.Sku, LabelShownField.Brand, LabelShownField.Mrp]),
        Info(LabelFormat.SizeCode,    38, 25, [LabelShownField.Name, LabelShownField.Size, LabelShownField.Price],
            [LabelShownField.ShopName, LabelShownField.Brand, LabelShownField.Mrp, LabelShownField.Sku]),
        Info(LabelFormat.SizeWords,   38, 25, [LabelShownField.Name, LabelShownField.Size, LabelShownField.Price],
            [LabelShownField.ShopName, LabelShownField.Brand, LabelShownField.Mrp, LabelShownField.Sku]),
        Info(LabelFormat.BigBox,      58, 40, [LabelShownField.Name, LabelShownField.Brand, LabelShownField.Price],
            [LabelShownField.Variant, LabelShownField.Sku, LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Logo, LabelShownField.Unit]),
        Info(LabelFormat.ShelfEdge,   25, 15, [LabelShownField.Name, LabelShownField.Price],
            [LabelShownField.Sku, LabelShownField.Unit, LabelShownField.Brand, LabelShownField.Mrp, LabelShownField.ShopName, LabelShownField.Variant], hasBarcode: false, isShelf: true),
        Info(LabelFormat.PriceTag,    25, 15, [LabelShownField.Price, LabelShownField.Name],
            [LabelShownField.ShopName, LabelShownField.Mrp, LabelShownField.Unit, LabelShownField.Variant, LabelShownField.Sku], hasBarcode: false),
        Info(LabelFormat.Promotion,   38, 25, [LabelShownField.Name, LabelShownField.Price, LabelShownField.PromoPrice, LabelShownField.PromoOff],
            [LabelShownField.PromoUntil, LabelShownField.ShopName, LabelShownField.Sku]),
        Info(LabelFormat.WeighedItem, 50, 40, [LabelShownField.Name, LabelShownField.NetWeight, LabelShownField.PricePerKg, LabelShownField.Price, LabelShownField.PackedOn, LabelShownField.BestBefore],
            [LabelShownField.ShopName, LabelShownField.Brand, LabelShownField.Sku, LabelShownField.Unit]),
        Info(LabelFormat.BatchExpiry, 38, 25, [LabelShownField.Name, LabelShownField.Batch, LabelShownField.Expiry, LabelShownField.Mrp],
            [LabelShownField.ShopName, LabelShownField.Variant, LabelShownField.Brand, LabelShownField.Manufactured, LabelShownField.Price, LabelShownField.Sku, LabelShownField.Unit])
    ];

    /// <summary>
    /// Every format the Printing screen offers, in order. A screen that asks for designs reads
    /// this list, so a format added later shows up on its own.
    /// </summary>
    public static IReadOnlyList<LabelFormatInfo> All { get; } = [.. LabelFormats.InOrder.Select(Of)];

    /// <summary>
    /// What a label format is: how big the stock is at the least it prints on, which fields it
    /// shows of its own accord, which may be added, and whether it carries a bar code at all.
    /// </summary>
    public static LabelFormatInfo Of(LabelFormat format)
    {
        // A plain scan is enough for a catalogue of a couple of dozen rows. The order of Infos
        // does not matter here, since All takes its order from LabelFormats.InOrder.
        foreach (LabelFormatInfo info in Infos)
        {
            if (info.Format == format)
            {
                return info;
            }
        }

        // Reached only when no row carries the format, for example a value cast from an int that
        // names no member.
        throw new ArgumentOutOfRangeException(nameof(format), format, "Not one of the ready formats.");
    }

    /// <summary>
    /// Settings nobody has chosen yet, for a format: its own fields, with name and price at their
    /// sizes, the code value and the name mode the format suits.
    /// </summary>
    public static LabelChoices DefaultChoices(LabelFormat format)
    {
        // Throws for an unknown format before any settings are built, so a caller never gets
        // choices for a format outside the catalogue.
        LabelFormatInfo info = Of(format);
        // Shown fields are the read-only default list itself, so a caller that wants a different
        // set must supply a new list rather than change this one. The text starts Large and the QR
        // starts off.
        return new LabelChoices(
            Shown: info.DefaultFields,
            TextSize: LabelTextSize.Large,
            BarcodeValue: info.DefaultCodeValue,
            NameMode: info.DefaultNameMode);
    }

    /// <summary>
    /// Builds one catalogue row. Sizes are given here in whole millimetres and stored in
    /// micrometres, so a 30 by 19 mm label becomes 30000 by 19000. Values above about 2147 mm would
    /// overflow int. Unset switches mean a bar code that holds the bar code value, no QR, not a
    /// shelf label, and the full name.
    /// </summary>
    private static LabelFormatInfo Info(
        LabelFormat format,
        int minimumWidthMm,
        int minimumHeightMm,
        LabelShownField[] defaults,
        LabelShownField[] optional,
        bool hasBarcode = true,
        bool isQr = false,
        bool isShelf = false,
        LabelCodeValue codeValue = LabelCodeValue.Barcode,
        LabelNameMode nameMode = LabelNameMode.FullName) =>
        new(format,
            minimumWidthMm * 1000, minimumHeightMm * 1000,
            new ReadOnlyCollection<LabelShownField>(defaults),
            new ReadOnlyCollection<LabelShownField>(optional),
            hasBarcode, isQr, isShelf, codeValue, nameMode);
}

/// <summary>
/// One label on the page: where the label sits on the printed sheet, whether it is turned, and
/// whether it is used. Every measurement is in micrometres of the page.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelPageCell(
    int Index,
    int XMicrometres,
    int YMicrometres,
    int WidthMicrometres,
    int HeightMicrometres,
    bool Turned,
    bool Used);

/// <summary>
/// Why a page will not fit: how big the label is, how big the usable page is, and the margin.
/// Every measurement is in micrometres.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelPageRefusal(
    int LabelWidthMicrometres,
    int LabelHeightMicrometres,
    int UsableWidthMicrometres,
    int UsableHeightMicrometres,
    int MarginMicrometres);
