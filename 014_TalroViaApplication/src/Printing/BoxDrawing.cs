/*
 * Classifies box-drawing characters by which sides of the cell carry a stroke and how heavy that
 * stroke is. Printing code can look a glyph up, detect glyphs in a line, or blank them out. Every
 * method reads the one static table, which nothing changes after initialization.
 */
namespace TalroVia.Application.Printing;

/// <summary>
/// Each field is the stroke running from the cell centre to that edge; for example, '┌' has Right
/// and Down set to Light and the rest None.
/// </summary>
public readonly record struct BoxCell(BoxStroke Left, BoxStroke Right, BoxStroke Up, BoxStroke Down);

public static class BoxDrawing
{
    /// <summary>
    /// Only the glyphs listed here count as box characters; '╞' and '╡' mix a twin horizontal with
    /// a light vertical, and any glyph not in the table, such as a double corner, is treated as
    /// ordinary text.
    /// </summary>
    static readonly Dictionary<char, BoxCell> Cells = new()
    {
        ['│'] = new(BoxStroke.None, BoxStroke.None, BoxStroke.Light, BoxStroke.Light),
        ['─'] = new(BoxStroke.Light, BoxStroke.Light, BoxStroke.None, BoxStroke.None),
        ['┌'] = new(BoxStroke.None, BoxStroke.Light, BoxStroke.None, BoxStroke.Light),
        ['┐'] = new(BoxStroke.Light, BoxStroke.None, BoxStroke.None, BoxStroke.Light),
        ['└'] = new(BoxStroke.None, BoxStroke.Light, BoxStroke.Light, BoxStroke.None),
        ['┘'] = new(BoxStroke.Light, BoxStroke.None, BoxStroke.Light, BoxStroke.None),
        ['├'] = new(BoxStroke.None, BoxStroke.Light, BoxStroke.Light, BoxStroke.Light),
        ['┤'] = new(BoxStroke.Light, BoxStroke.None, BoxStroke.Light, BoxStroke.Light),
        ['┬'] = new(BoxStroke.Light, BoxStroke.Light, BoxStroke.None, BoxStroke.Light),
        ['┴'] = new(BoxStroke.Light, BoxStroke.Light, BoxStroke.Light, BoxStroke.None),
        ['┼'] = new(BoxStroke.Light, BoxStroke.Light, BoxStroke.Light, BoxStroke.Light),
        ['═'] = new(BoxStroke.Twin, BoxStroke.Twin, BoxStroke.None, BoxStroke.None),
        ['╞'] = new(BoxStroke.None, BoxStroke.Twin, BoxStroke.Light, BoxStroke.Light),
        ['╡'] = new(BoxStroke.Twin, BoxStroke.None, BoxStroke.Light, BoxStroke.Light),
        ['┃'] = new(BoxStroke.None, BoxStroke.None, BoxStroke.Heavy, BoxStroke.Heavy),
        ['━'] = new(BoxStroke.Heavy, BoxStroke.Heavy, BoxStroke.None, BoxStroke.None),
        ['┏'] = new(BoxStroke.None, BoxStroke.Heavy, BoxStroke.None, BoxStroke.Heavy),
        ['┓'] = new(BoxStroke.Heavy, BoxStroke.None, BoxStroke.None, BoxStroke.Heavy),
        ['┗'] = new(BoxStroke.None, BoxStroke.Heavy, BoxStroke.Heavy, BoxStroke.None),
        ['┛'] = new(BoxStroke.Heavy, BoxStroke.None, BoxStroke.Heavy, BoxStroke.None),
    };

    public static bool TryGet(char character, out BoxCell cell) => Cells.TryGetValue(character, out cell);

    public static bool ContainsBox(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (var character in text)
            if (Cells.ContainsKey(character))
                return true;
        return false;
    }

    public static string Blanked(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Returns the same string when nothing matches; otherwise each table glyph becomes one
        // space, keeping the length and column positions, so "│ab│" becomes " ab ".
        return ContainsBox(text) ? string.Concat(text.Select(character => Cells.ContainsKey(character) ? ' ' : character)) : text;
    }
}
