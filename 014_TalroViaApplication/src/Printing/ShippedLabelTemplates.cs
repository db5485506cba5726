/*
 * Builds the fixed set of shipped label templates, each a LabelTemplate with 2 mm margins and its
 * elements laid out in micrometres. All calls one builder per preset: NameAndPrice for the two
 * smallest sizes, WithBarcode for the three that carry a Code128 barcode, and ShelfEdge for the 80
 * x 40 shelf label. The price row's height and size come from PriceHeight and PricePoints, so
 * taller media get a larger price. No state is shared, and each All call builds new objects.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Printing;

/// <summary>The label templates the application ships: the common shelf and barcode-carrier sizes, each
/// carrying the name (or the shelf edge its name, SKU and unit) and the price.</summary>
[EditionFeature(Feature.LabelDesigner)]
public static class ShippedLabelTemplates
{
    /// <summary>The preset margin, in micrometres: 2 mm on every side.</summary>
    public const int PresetMarginMicrometres = 2000;

    /// <summary>The shipped templates.</summary>
    public static IReadOnlyList<LabelTemplate> All() =>
    [
        NameAndPrice("label.25x15", "25 x 15 mm", Uid(1), 25000, 15000),
        NameAndPrice("label.38x25", "38 x 25 mm", Uid(2), 38000, 25000),
        WithBarcode("label.50x25", "50 x 25 mm", Uid(3), 50000, 25000),
        WithBarcode("label.50x30", "50 x 30 mm", Uid(4), 50000, 30000),
        WithBarcode("label.100x50", "100 x 50 mm", Uid(5), 100000, 50000),
        ShelfEdge(Uid(6)),
    ];

    /// <summary>
    /// The ordinal is written as two digits at the end of a fixed pattern, so each preset gets the
    /// same uid on every call. Ordinals must stay within two digits for the string to remain a
    /// parsable GUID.
    /// </summary>
    private static Guid Uid(int ordinal) => Guid.Parse($"0192d1a0-0000-7000-8000-00000000ab{ordinal:D2}", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Has two text rows: the name at the top margin and the price anchored so its bottom sits on
    /// the bottom margin. For 25 x 15 the price height is 4500, so its top is 15000 - 2000 - 4500 =
    /// 8500, which clears the name row (2000 to 5500).
    /// </summary>
    private static LabelTemplate NameAndPrice(string code, string name, Guid uid, int width, int height) =>
        new(uid, name, LabelTemplateKind.Product,
            [
                Text(0, LabelFieldKind.ProductName, width, PresetMarginMicrometres, 14 * 50),
                Text(1, LabelFieldKind.SellingPrice, width, height - PresetMarginMicrometres - PriceHeight(height), PricePoints(height), bold: true, height: PriceHeight(height)),
            ])
        {
            PresetCode = code,
            WidthMicrometres = width,
            HeightMicrometres = height,
            MarginLeftMicrometres = PresetMarginMicrometres,
            MarginTopMicrometres = PresetMarginMicrometres,
            MarginRightMicrometres = PresetMarginMicrometres,
            MarginBottomMicrometres = PresetMarginMicrometres,
        };

    private static LabelTemplate WithBarcode(string code, string name, Guid uid, int width, int height)
    {
        // The barcode spans the media width inside both side margins, for example 50000 - 4000 =
        // 46000 on the 50 mm presets.
        int barcodeWidth = width - 2 * PresetMarginMicrometres;
        // Starts at 5500, just below the name row, which begins at 2000 and has Text's default
        // height of 3500.
        int barcodeTop = 11 * 500;

        // The barcode height fills the gap down to the price row. For 50 x 25 that is 25000 - 5500
        // - 2000 - 5500 = 12000.
        return new LabelTemplate(uid, name, LabelTemplateKind.Product,
            [
                Text(0, LabelFieldKind.ProductName, width, PresetMarginMicrometres, 14 * 50),
                new LabelElement(1, LabelFieldKind.Barcode, PresetMarginMicrometres, barcodeTop, barcodeWidth, height - barcodeTop - PresetMarginMicrometres - PriceHeight(height), 12 * 50, ReceiptAlignment.Centre, 0, BarcodeSymbology.Code128),
                Text(2, LabelFieldKind.SellingPrice, width, height - PresetMarginMicrometres - PriceHeight(height), PricePoints(height), bold: true, height: PriceHeight(height)),
            ])
        {
            PresetCode = code,
            WidthMicrometres = width,
            HeightMicrometres = height,
            MarginLeftMicrometres = PresetMarginMicrometres,
            MarginTopMicrometres = PresetMarginMicrometres,
            MarginRightMicrometres = PresetMarginMicrometres,
            MarginBottomMicrometres = PresetMarginMicrometres,
        };
    }

    /// <summary>
    /// Uses fixed coordinates instead of computed ones. The rows at 2000, 9000, 15000 and 31000
    /// stack the name, SKU, large price and unit, and the price ends at 15000 + 14000 = 29000,
    /// before the unit row. This is the only preset that sets Mark to Continuous and the gap to
    /// zero.
    /// </summary>
    private static LabelTemplate ShelfEdge(Guid uid) =>
        new(uid, "Shelf edge 80 x 40 mm", LabelTemplateKind.ShelfEdge,
            [
                Text(0, LabelFieldKind.ProductName, 80000, PresetMarginMicrometres, 24 * 50, height: 6000),
                Text(1, LabelFieldKind.Sku, 80000, 9000, 14 * 50),
                Text(2, LabelFieldKind.SellingPrice, 80000, 15000, 56 * 50, bold: true, height: 14000),
                Text(3, LabelFieldKind.Unit, 80000, 31000, 14 * 50),
            ])
        {
            PresetCode = "label.shelf80x40",
            WidthMicrometres = 80000,
            HeightMicrometres = 40000,
            MarginLeftMicrometres = PresetMarginMicrometres,
            MarginTopMicrometres = PresetMarginMicrometres,
            MarginRightMicrometres = PresetMarginMicrometres,
            MarginBottomMicrometres = PresetMarginMicrometres,
            Mark = LabelMediaMark.Continuous,
            GapMicrometres = 0,
        };

    /// <summary>
    /// Media 20000 tall or more get a 5500 price row, so 25 mm media get 5500 and 15 mm media get
    /// 4500.
    /// </summary>
    private static int PriceHeight(int height) => height >= 20000 ? 5500 : 4500;

    /// <summary>
    /// Uses the same 20000 threshold as PriceHeight, so the price size and row height change
    /// together.
    /// </summary>
    private static int PricePoints(int height) => height >= 20000 ? 28 * 50 : 20 * 50;

    /// <summary>
    /// Each text field is left-aligned, starts at the left margin and spans mediaWidth minus both
    /// margins. It passes no symbology because it is not a barcode.
    /// </summary>
    private static LabelElement Text(int ordinal, LabelFieldKind field, int mediaWidth, int top, int pointsHundredths, bool bold = false, int height = 3500) =>
        new(ordinal, field, PresetMarginMicrometres, top, mediaWidth - 2 * PresetMarginMicrometres, height, pointsHundredths, ReceiptAlignment.Left, 0, null, Bold: bold);
}
