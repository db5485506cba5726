namespace TalroVia.Adapters.Hardware.Layout;

/// <summary>
/// What a POS printer can draw from its built-in CP437 code page: the middle dot and the
/// box-drawing characters. Plain ASCII stand-ins are used when the code page cannot be.
/// </summary>
public static class ReceiptCharacters
{
    /// <summary>The CP437 byte for the character, or none when the code page holds no such glyph.</summary>
    public static bool TryCp437(char character, out byte value) => Cp437.TryGetValue(character, out value);

    /// <summary>
    /// A plain ASCII stand-in for the character, or the character itself when there is none.
    /// </summary>
    public static char Ascii(char character) => character switch
    {
        // CP437 has both of these; a plain dot and hyphen are the readable fallback.
        '·' => '.',
        '─' => '-',
        '━' => '=',
        '═' => '=',
        '│' or '┃' or '║' => '|',
        '┌' or '┏' or '┐' or '┓' or '└' or '┗' or '┘' or '┛' or '├' or '┤' or '┬' or '┴' or '┼'
            or '╔' or '╗' or '╚' or '╝' or '╞' or '╡' or '╪' => '+',
        _ => character
    };

    /// <summary>
    /// Text that is all ASCII comes back as the same instance with nothing allocated.
    /// </summary>
    public static string ToAscii(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.All(c => c < 128) ? text : string.Concat(text.Select(Ascii));
    }

    /// <summary>
    /// Maps to bytes from the printer's code page and not to Unicode, so the keys can be matched
    /// only one char at a time.
    /// </summary>
    private static readonly Dictionary<char, byte> Cp437 = new()
    {
        ['·'] = 0xFA,
        ['─'] = 0xC4,
        ['│'] = 0xB3,
        ['┌'] = 0xDA,
        ['┐'] = 0xBF,
        ['└'] = 0xC0,
        ['┘'] = 0xD9,
        ['├'] = 0xC3,
        ['┤'] = 0xB4,
        ['┬'] = 0xC2,
        ['┴'] = 0xC1,
        ['┼'] = 0xC5,
        ['═'] = 0xCD,
        ['║'] = 0xBA,
        ['╔'] = 0xC9,
        ['╗'] = 0xBB,
        ['╚'] = 0xC8,
        ['╝'] = 0xBC,
        ['╞'] = 0xC6,
        ['╡'] = 0xB5,
        ['╪'] = 0xD8,

        // CP437 has no heavy rules; the double-line glyphs stand in for them.
        ['┃'] = 0xBA,
        ['━'] = 0xCD,
        ['┏'] = 0xC9,
        ['┓'] = 0xBB,
        ['┗'] = 0xC8,
        ['┛'] = 0xBC,
    };
}
