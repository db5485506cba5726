using TalroVia.Core.Monetary;

namespace TalroVia.Core.Formatting;

/// <summary>
/// How values are written: currency and its presentation, decimals, grouping, separators, negatives,
/// digit script, and date and time declarations. Identical values compare equal; no mutation exists.
/// </summary>
public sealed record FormatProfile(
    Currency Currency,
    CurrencyPresentation Presentation,
    int DisplayDecimals,
    GroupingStyle Grouping,
    char GroupSeparator,
    char DecimalSeparator,
    NegativeForm Negative,
    DigitScript Digits,
    RoundingMode Rounding,
    string DatePattern,
    bool TwelveHourClock)
{
    /// <summary>The currency's standard precision caps the display, however wide the precision.</summary>
    public const int MaximumDisplayDecimals = 4;

    /// <summary>
    /// The decimal separators a scanner pass accepts, in scanner checking order: the full stop,
    /// the comma, and the Arabic decimal separator U+066B.
    /// </summary>
    public static IReadOnlyList<char> DecimalSeparators { get; } = ['.', ',', '٫'];

    /// <summary>
    /// The grouping separators a scanner pass accepts, in scanner checking order: the comma, the
    /// full stop, the space, the U+00A0 and U+202F spaces, the ASCII apostrophe, the U+2019 right
    /// single quotation mark, and the Arabic thousands separator U+066C.
    /// </summary>
    public static IReadOnlyList<char> GroupSeparators { get; } =
        [',', '.', ' ', '\u00A0', '\u202F', '\'', '’', '٬'];

    /// <summary>The shipped profile: rupees before the number with its stop, two decimals, western grouping.</summary>
    public static FormatProfile Default { get; } = new(
        Currency: Currency.Pkr,
        Presentation: CurrencyPresentation.SymbolBeforeWithStop,
        DisplayDecimals: 2,
        Grouping: GroupingStyle.Western,
        GroupSeparator: ',',
        DecimalSeparator: '.',
        Negative: NegativeForm.Minus,
        Digits: DigitScript.Latin,
        Rounding: RoundingMode.AwayFromZero,
        DatePattern: "d MMM yyyy",
        TwelveHourClock: true);

    /// <summary>The currency of every amount in the session.</summary>
    public Currency Currency { get; init; } = Currency;

    /// <summary>How the currency is shown.</summary>
    public CurrencyPresentation Presentation { get; init; } = Presentation;

    /// <summary>Decimal places displayed, zero through <see cref="MaximumDisplayDecimals"/>.</summary>
    public int DisplayDecimals { get; init; } = DisplayDecimals;

    /// <summary>The grouping of the integer part.</summary>
    public GroupingStyle Grouping { get; init; } = Grouping;

    /// <summary>The mark between the groups.</summary>
    public char GroupSeparator { get; init; } = GroupSeparator;

    /// <summary>The mark between the whole and the fraction.</summary>
    public char DecimalSeparator { get; init; } = DecimalSeparator;

    /// <summary>How a negative amount is marked.</summary>
    public NegativeForm Negative { get; init; } = Negative;

    /// <summary>Latin or Arabic-Indic digit shapes.</summary>
    public DigitScript Digits { get; init; } = Digits;

    /// <summary>How display rounding resolves a half.</summary>
    public RoundingMode Rounding { get; init; } = Rounding;

    /// <summary>A <see cref="DateTimeOffset"/> custom format pattern for the localized date.</summary>
    public string DatePattern { get; init; } = DatePattern;

    /// <summary><c>true</c> for twelve-hour clocks in the culture's marker words.</summary>
    public bool TwelveHourClock { get; init; } = TwelveHourClock;

    /// <summary>The decoration the display composes with its figure.</summary>
    public CurrencyDecoration Decoration => CurrencyDecoration.For(Presentation, Currency, CurrencySymbol);

    /// <summary>
    /// This profile as a seven-bit printer can render it: separators folded to ASCII, Latin digits, and a
    /// currency affix outside ASCII replaced by the <c>Rs.</c> form or by the currency code.
    /// </summary>
    public FormatProfile ForSevenBitPrinter()
    {
        // Separators are folded first so the clash check below compares what the printer will
        // actually show.
        var group = SevenBit(GroupSeparator);
        var separator = SevenBit(DecimalSeparator);
        // Two marks folding onto the same ASCII character, such as U+066C and a comma, would make
        // printed figures unreadable, so both revert to the shipped comma and full stop.
        if (group == separator)
        {
            group = Default.GroupSeparator;
            separator = Default.DecimalSeparator;
        }

        // Digits are forced to Latin because Arabic-Indic shapes lie outside seven-bit ASCII.
        var printable = this with { GroupSeparator = group, DecimalSeparator = separator, Digits = DigitScript.Latin };
        // The decoration is read from this profile, not from the printable copy; both share
        // presentation and currency, so the affix test gives the same answer.
        var decoration = Decoration;
        if (IsSevenBit(decoration.Affix))
        {
            return printable;
        }

        // The rupee sign has a seven-bit counterpart, so it becomes the Rs. form instead of a
        // currency code.
        if (Presentation == CurrencyPresentation.RupeeSign)
        {
            return printable with { Presentation = CurrencyPresentation.SymbolBeforeWithStop };
        }

        // Any other non-ASCII affix is replaced by the currency code on the same side, always
        // spaced.
        return printable with
        {
            Presentation = CurrencyPresentation.Symbol,
            CurrencySymbol = new CurrencyDecoration(Currency.Code, decoration.Before, Space: true),
        };
    }

    private static bool IsSevenBit(string text)
    {
        foreach (var ch in text)
        {
            // Anything above 127 falls outside seven-bit ASCII, including the rupee sign U+20A8.
            if (ch > 127)
            {
                return false;
            }
        }

        return true;
    }

    private static char SevenBit(char separator) => separator switch
    {
        '\u00A0' or '\u202F' => ' ',
        '’' => '\'',
        '٬' => ',',
        '٫' => '.',
        _ => separator,
    };

    private CurrencyDecoration? symbol;

    /// <summary>The explicit configured symbol; <c>null</c> means the currency's plain symbol.</summary>
    public CurrencyDecoration? CurrencySymbol { get => symbol; init => symbol = value; }

}
