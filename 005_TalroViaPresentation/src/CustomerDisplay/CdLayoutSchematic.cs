using System.Collections.Generic;
using System.Text;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Schematic geometry for the customer-display layout previews.
///
/// Each <see cref="CustomerDisplayLayout"/> resolves to four path strings
/// built from rectangles: the cards, the text hairlines, the accent blocks
/// and the footer strip below the frame.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CdLayoutSchematic(
    string Cards,
    string Lines,
    string Accent,
    string Strip
)
{
    /// <summary>
    /// Shared by every layout: a 64-wide, 4-high bar from y 32 to 36, just below the cards, which
    /// end at y 30 at most.
    /// </summary>
    const string FootStrip = "M0,32 h64 v4 h-64 Z";

    /// <summary>
    /// Resolves the card geometry for a layout.
    /// </summary>
    public static CdLayoutSchematic Of(CustomerDisplayLayout layout) => layout switch
    {
        CustomerDisplayLayout.Split => new(
            Cards: Rects((45, 2, 17, 17)),
            Lines: Rects((20, 13, 12, 1.6), (20, 16, 14, 1.6)),
            Accent: Rects((2, 2, 40, 28), (5, 7, 12, 12), (20, 8, 18, 3), (45, 22, 17, 8)),
            Strip: FootStrip
        ),
        CustomerDisplayLayout.Tiles => new(
            Cards: Tiles(),
            Lines: string.Empty,
            Accent: Rects((43, 2, 19, 7), (43, 22, 19, 8), (32, 16, 8.6, 12.4)),
            Strip: FootStrip
        ),
        CustomerDisplayLayout.Spotlight => new(
            Cards: Rects((2, 2, 29, 28)),
            Lines: Rects(
                (5, 6, 23, 1.6), (5, 11, 23, 1.6),
                (5, 16, 23, 1.6), (5, 21, 23, 1.6)),
            Accent: Rects((5, 25, 23, 2.6), (33, 2, 29, 17), (36, 8, 16, 3), (33, 22, 29, 8)),
            Strip: FootStrip
        ),
        _ /* List */ => new(
            Cards: Rects((2, 2, 38, 28), (43, 2, 19, 9)),
            Lines: Rects(
                (5, 6, 32, 1.6), (5, 10, 32, 1.6),
                (5, 14, 32, 1.6), (5, 18, 32, 1.6),
                (5, 22, 32, 1.6)),
            Accent: Rects((5, 25.4, 32, 2.4), (43, 22, 19, 8)),
            Strip: FootStrip
        )
    };

    /// <summary>
    /// Product-grid tiles: four columns by two rows of 8.6x12.4 tiles on a
    /// 10-unit column pitch and a 14-unit row pitch, with the bottom-right
    /// cell left empty.
    /// </summary>
    static string Tiles()
    {
        var tiles = new List<(double X, double Y, double W, double H)>();
        // Column-major order gives seven tiles. For example, col 2, row 1 starts at (22, 16). The
        // skipped cell at (32, 16) is the one Tiles fills with its accent block.
        for (var col = 0; col < 4; col++)
        for (var row = 0; row < 2; row++)
            // The bottom-right cell stays free.
            if (col != 3 || row != 1)
                tiles.Add((2 + col * 10, 2 + row * 14, 8.6, 12.4));
        return Rects(tiles.ToArray());
    }

    // Pinned to the invariant culture: CurrentCulture decides the decimal
    // SEPARATOR, so the path data would be mangled under cultures such as
    // de-DE that use a comma.
    static string Rects(params (double X, double Y, double W, double H)[] rects)
    {
        // With no rects this returns an empty string, as Idle's Lines does.
        var builder = new StringBuilder();
        // Each rect is a closed subpath drawn with relative h/v moves. For example, (45, 2, 17,
        // 17) becomes "M45,2 h17 v17 h-17 Z". Widths must be positive, or "h-{w}" would produce
        // "h--".
        foreach (var (x, y, w, h) in rects)
            builder.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"M{x},{y} h{w} v{h} h-{w} Z ");
        // Normalize away the separator that happens to follow the LAST rect.
        return builder.ToString().TrimEnd();
    }
}
