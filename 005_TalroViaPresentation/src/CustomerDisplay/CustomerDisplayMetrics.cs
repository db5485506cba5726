using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Sizes for the customer display: type and structure sizes fixed per width tier, line and tile-row
/// counts derived from the window height.
/// </summary>
/// <remarks>
/// The <b>width tier is the gate</b>: the height alone never lifts a wide-and-flat window into a larger
/// layout.
/// </remarks>
[EditionFeature(Feature.PosCustomerDisplay)]
public sealed record CustomerDisplayMetrics(
    CustomerDisplayTier Tier,

    double Caption,
    double Body,
    double Item,
    double Total,
    double Hero,
    double Row,
    double Gap,
    double Strip,
    double Side,
    double Logo,
    double Radius,
    double HeroPicture,

    int TileColumns,
    double TileHeight,
    int TileRows,

    int ListLines,
    int MiniLines,
    int SplitLines)
{
    /// <summary>
    /// Reference height of each tier: the fallback for an unmeasurable height (a headless design tool can
    /// report 0) and the base the scaled line counts are measured against.
    /// </summary>
    private static double ReferenceHeight(CustomerDisplayTier tier) => tier switch
    {
        CustomerDisplayTier.Large => 1080,
        CustomerDisplayTier.Medium => 768,
        _ => 600,
    };

    /// <summary>Width class: the gate. A wide-and-flat window never lifts into the desktop layout.</summary>
    public static CustomerDisplayTier TierOf(double width) =>
        width >= 1600 ? CustomerDisplayTier.Large
        : width >= 1280 ? CustomerDisplayTier.Medium
        : CustomerDisplayTier.Small;

    /// <summary>The metrics for a window <paramref name="width"/> logical pixels across and <paramref name="height"/> tall.</summary>
    public static CustomerDisplayMetrics For(double width, double height)
    {
        // The tier comes from width alone; height only changes the line and tile-row counts below.
        var tier = TierOf(width);
        // A zero or negative height uses the tier's reference height, so the counts below stay
        // meaningful.
        var effectiveHeight = height <= 0 ? ReferenceHeight(tier) : height;

        // Point sizes per tier.
        var (caption, body, item, total, hero) = tier switch
        {
            CustomerDisplayTier.Large => (20d, 26d, 34d, 64d, 104d),
            CustomerDisplayTier.Medium => (17d, 22d, 29d, 54d, 88d),
            _ => (15d, 18d, 23d, 40d, 64d),
        };

        // Structural sizes per tier.
        var (row, gap, strip, side, logo, radius, heroPicture) = tier switch
        {
            CustomerDisplayTier.Large => (46d, 28d, 78d, 600d, 30d, 14d, 400d),
            CustomerDisplayTier.Medium => (40d, 20d, 64d, 450d, 24d, 12d, 250d),
            // On a narrow screen the side column takes at most two fifths of it, so the lines keep room for their names.
            _ => (32d, 12d, 50d, Math.Min(340d, Math.Round(width * 0.4)), 18d, 10d, 120d),
        };

        // The pre-scan browse grid: columns, tile height and the spacing between tiles.
        var (tileColumns, tileHeight, tileGap) = tier switch
        {
            CustomerDisplayTier.Large => (5, 298d, gap * 0.7),
            CustomerDisplayTier.Medium => (4, 316d, gap * 0.7),
            _ => (3, 166d, gap * 0.7),
        };

        // Visible line slots: the list fills the height left under the strip and margins, less a header row.
        var listSpace = effectiveHeight - strip - 2d * gap - row * 1.05;
        // At least four lines even when the height leaves less room. Example, Large at 1080: 1080
        // − 78 − 56 − 48.3 = 897.7, over 46 gives 19 lines.
        var listLines = Math.Max(4, (int)Math.Floor(listSpace / row));
        // n tiles with n − 1 gaps fit when n·(tile + gap) − gap ≤ space, so one gap is added back
        // before dividing. Example, Large at 1080: tile gap 19.6, (1080 − 78 − 56 + 19.6) / 317.6
        // gives 3 rows.
        var tileRows = Math.Max(1, (int)Math.Floor((effectiveHeight - strip - 2d * gap + tileGap) / (tileHeight + tileGap)));

        // The smaller lists scale their tier's base count with the height against the reference height.
        var scale = effectiveHeight / ReferenceHeight(tier);
        // At the reference height scale is 1, so each tier gets exactly this base count.
        var miniBase = tier switch
        {
            CustomerDisplayTier.Large => 5d,
            CustomerDisplayTier.Medium => 4d,
            _ => 3d,
        };
        // Rounded rather than floored, with a floor of three. Example, Medium at 1024: scale
        // 1.333, 4 × 1.333 = 5.33 rounds to 5.
        var miniLines = Math.Max(3, (int)Math.Round(miniBase * scale));
        var splitBase = tier switch
        {
            CustomerDisplayTier.Large => 9d,
            CustomerDisplayTier.Medium => 6d,
            _ => 5d,
        };
        var splitLines = Math.Max(3, (int)Math.Round(splitBase * scale));

        return new CustomerDisplayMetrics(
            tier, caption, body, item, total,
            hero, row, gap, strip, side, logo, radius, heroPicture,
            tileColumns, tileHeight, tileRows,
            listLines, miniLines, splitLines);
    }
}
