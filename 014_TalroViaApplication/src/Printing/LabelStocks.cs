using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The label stocks the program ships: the rolls a label printer takes, and the A4 sheets of
/// pre-cut labels an office printer takes. Every length is in micrometres.
/// </summary>
[EditionFeature(Feature.DirectLabelPrinting)]
public static class LabelStocks
{
    /// <summary>The gap between two labels on a shipped roll.</summary>
    private const int RollGapMicrometres = 3000;

    /// <summary>The shipped rolls, smallest first.</summary>
    public static IReadOnlyList<LabelStock> Rolls { get; } =
    [
        Roll("25x15", 25, 15),
        Roll("30x19", 30, 19),
        Roll("38x25", 38, 25),
        Roll("38x28", 38, 28),
        Roll("50x25", 50, 25),
        Roll("50x30", 50, 30),
        Roll("50x40", 50, 40),
        Roll("58x40", 58, 40),
        Roll("75x50", 75, 50),
        Roll("shelf80x40", 80, 40),
        Roll("100x50", 100, 50),
        Roll("100x150", 100, 150),
    ];

    /// <summary>The shipped A4 sheets, the most labels to a sheet first; never empty.</summary>
    public static IReadOnlyList<LabelStock> Packs { get; } =
    [
        Sheet("a4-65", 38_100, 21_200, 5, 13, 4_700, 10_700, 40_600, 21_200, "L7651"),
        Sheet("a4-40", 45_700, 25_400, 4, 10, 9_700, 21_500, 48_300, 25_400, "L7654"),
        Sheet("a4-24", 63_500, 33_900, 3, 8, 7_200, 12_900, 66_000, 33_900, "L7159"),
        Sheet("a4-21", 63_500, 38_100, 3, 7, 7_200, 15_100, 66_000, 38_100, "L7160"),
        Sheet("a4-14", 99_100, 38_100, 2, 7, 4_700, 15_100, 101_600, 38_100, "L7163"),
        Sheet("a4-10", 99_100, 57_000, 2, 5, 4_700, 6_000, 101_600, 57_000, "L7173"),
    ];

    /// <summary>The shipped stock with the code, or null when the code names none of them.</summary>
    public static LabelStock? Find(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }

        return Rolls.FirstOrDefault(stock => string.Equals(stock.Code, code, StringComparison.Ordinal))
            ?? Packs.FirstOrDefault(stock => string.Equals(stock.Code, code, StringComparison.Ordinal));
    }

    private static LabelStock Roll(string code, int widthMillimetres, int heightMillimetres) =>
        new(
            code,
            LabelStockKind.Roll,
            FormattableString.Invariant($"{widthMillimetres} x {heightMillimetres} mm"),
            widthMillimetres * 1000,
            heightMillimetres * 1000,
            LabelSheetPlanner.DefaultCornerMicrometres,
            RollGapMicrometres,
            LabelMediaMark.Gap);

    private static LabelStock Sheet(
        string code, int width, int height, int columns, int rows,
        int offsetX, int offsetY, int pitchX, int pitchY, string averyCode) =>
        new(
            code,
            LabelStockKind.Pack,
            FormattableString.Invariant($"A4, {columns * rows} labels"),
            width,
            height,
            LabelSheetPlanner.DefaultCornerMicrometres,
            0,
            LabelMediaMark.Continuous,
            Pack: new LabelPack(columns, rows, offsetX, offsetY, pitchX, pitchY, averyCode));
}
