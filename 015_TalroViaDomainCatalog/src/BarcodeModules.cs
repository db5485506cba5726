namespace TalroVia.Domain.Catalog;

/// <summary>
/// A barcode value as the run of modules a printer draws: <see langword="true"/> for a bar
/// module, <see langword="false"/> for a space, left to right, quiet zones left to the caller.
/// </summary>
/// <remarks>
/// Code 128 is written in code set B, switching to code set C for digit runs that pack tighter as
/// pairs (<see cref="Code128Runs"/>); the check symbol is the start value plus each symbol's value
/// times its position, modulo 103. EAN-13 is the 95-module symbol: guards, six left digits in the
/// parity the first digit selects, the centre guard and six right digits.
/// </remarks>
public static class BarcodeModules
{
    // Bar and space widths of Code 128 symbol values 0 to 105; each adds up to 11 modules.
    private static readonly string[] Code128Widths =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232",
    ];

    // The stop pattern, with its final bar: 13 modules.
    private const string Code128Stop = "2331112";
    private const int StopModules = 13;

    private const int CodeC = 99;
    private const int CodeB = 100;
    private const int StartB = 104;
    private const int StartC = 105;

    // A digit run this long or longer is worth a switch to code set C.
    private const int ShortestSetCRun = 4;

    // EAN-13 left-hand digits in odd parity (L); the even-parity (G) form is the right-hand (R)
    // pattern reversed, and R is L inverted.
    private static readonly string[] Ean13Left =
        ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];

    // Which of the six left digits take even parity, by the leading digit: 'G' marks even.
    private static readonly string[] Ean13Parity =
        ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    /// <summary>
    /// True when <paramref name="value"/> can be written in Code 128 here: a non-empty run of
    /// printable ASCII (<see cref="BarcodeGenerator.IsEncodableCode128"/>).
    /// </summary>
    public static bool CanEncodeCode128(string? value) => BarcodeGenerator.IsEncodableCode128(value);

    /// <summary>
    /// The value cut into the runs it is encoded in: each run of at least four digits goes to code
    /// set C in whole pairs (an odd digit stays with the set B text before it), everything else to
    /// code set B. A value of digits alone, of even length, is one set C run.
    /// </summary>
    /// <exception cref="ArgumentException">The value is not encodable (<see cref="CanEncodeCode128"/>).</exception>
    public static IReadOnlyList<Code128Run> Code128Runs(string value)
    {
        RequireEncodable(value);

        var runs = new List<Code128Run>();
        var text = new System.Text.StringBuilder();
        var index = 0;
        while (index < value.Length)
        {
            var end = index;
            while (end < value.Length && char.IsAsciiDigit(value[end]))
            {
                end++;
            }

            var digits = end - index;
            // A whole value of an even number of digits packs entirely, however short.
            var wholeValue = index == 0 && end == value.Length && digits % 2 == 0;
            if (digits >= ShortestSetCRun || (wholeValue && digits > 0))
            {
                // An odd run keeps its first digit in set B, so set C always takes whole pairs.
                if (digits % 2 == 1)
                {
                    text.Append(value[index]);
                    index++;
                }

                if (text.Length > 0)
                {
                    runs.Add(new Code128Run(false, text.ToString()));
                    text.Clear();
                }

                runs.Add(new Code128Run(true, value[index..end]));
                index = end;
                continue;
            }

            // Short digit runs and everything else read as set B text.
            var next = digits > 0 ? end : index + 1;
            text.Append(value, index, next - index);
            index = next;
        }

        if (text.Length > 0)
        {
            runs.Add(new Code128Run(false, text.ToString()));
        }

        return runs;
    }

    /// <summary>
    /// The number of modules <see cref="Code128"/> draws for <paramref name="value"/>: eleven per
    /// symbol (start, set switches, data and check) and thirteen for the stop.
    /// </summary>
    /// <exception cref="ArgumentException">The value is not encodable (<see cref="CanEncodeCode128"/>).</exception>
    public static int Code128ModuleCount(string value) => Code128Symbols(value).Count * 11 + StopModules;

    /// <summary>The Code 128 symbol for <paramref name="value"/> as modules, quiet zones excluded.</summary>
    /// <exception cref="ArgumentException">The value is not encodable (<see cref="CanEncodeCode128"/>).</exception>
    public static bool[] Code128(string value)
    {
        var modules = new List<bool>();
        foreach (var symbol in Code128Symbols(value))
        {
            AppendWidths(modules, Code128Widths[symbol]);
        }

        AppendWidths(modules, Code128Stop);
        return [.. modules];
    }

    /// <summary>The 95 modules of the EAN-13 symbol for <paramref name="value"/>, quiet zones excluded.</summary>
    /// <exception cref="ArgumentException">The value is not a valid EAN-13 (<see cref="BarcodeGenerator.IsValidEan13"/>).</exception>
    public static bool[] Ean13(string value)
    {
        if (!BarcodeGenerator.IsValidEan13(value))
        {
            throw new ArgumentException(FormattableString.Invariant($"'{value}' is not a valid EAN-13."), nameof(value));
        }

        var pattern = new System.Text.StringBuilder(95);
        pattern.Append("101");
        var parity = Ean13Parity[value[0] - '0'];
        for (var i = 1; i <= 6; i++)
        {
            var left = Ean13Left[value[i] - '0'];
            pattern.Append(parity[i - 1] == 'G' ? Reverse(Invert(left)) : left);
        }

        pattern.Append("01010");
        for (var i = 7; i <= 12; i++)
        {
            pattern.Append(Invert(Ean13Left[value[i] - '0']));
        }

        pattern.Append("101");
        return [.. pattern.ToString().Select(module => module == '1')];
    }

    /// <summary>The symbol values of a Code 128 symbol, start and check included, stop excluded.</summary>
    private static List<int> Code128Symbols(string value)
    {
        var runs = Code128Runs(value);
        var symbols = new List<int> { runs[0].SetC ? StartC : StartB };
        for (var r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            if (r > 0)
            {
                symbols.Add(run.SetC ? CodeC : CodeB);
            }

            if (run.SetC)
            {
                for (var i = 0; i < run.Text.Length; i += 2)
                {
                    symbols.Add((run.Text[i] - '0') * 10 + (run.Text[i + 1] - '0'));
                }
            }
            else
            {
                foreach (var character in run.Text)
                {
                    symbols.Add(character - ' ');
                }
            }
        }

        // The check weighs the start value once and each later symbol by its position.
        var check = symbols[0];
        for (var position = 1; position < symbols.Count; position++)
        {
            check += symbols[position] * position;
        }

        symbols.Add(check % 103);
        return symbols;
    }

    private static void RequireEncodable(string value)
    {
        if (!CanEncodeCode128(value))
        {
            throw new ArgumentException("Code 128 carries a non-empty run of printable ASCII only.", nameof(value));
        }
    }

    // Widths alternate bar, space, bar, ... starting with a bar.
    private static void AppendWidths(List<bool> modules, string widths)
    {
        for (var i = 0; i < widths.Length; i++)
        {
            modules.AddRange(Enumerable.Repeat(i % 2 == 0, widths[i] - '0'));
        }
    }

    private static string Invert(string pattern) =>
        string.Create(pattern.Length, pattern, (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                span[i] = source[i] == '1' ? '0' : '1';
            }
        });

    private static string Reverse(string pattern)
    {
        var characters = pattern.ToCharArray();
        Array.Reverse(characters);
        return new string(characters);
    }
}
