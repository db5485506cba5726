/*
 * Holds a receipt printer's layout and hardware settings as an immutable record that is built
 * through Create. Create rejects out-of-range values before it calls the private constructor.
 * ForWidth builds a profile from a paper width alone, taking the column count from
 * DefaultCharactersPerLine and fixed values for everything else.
 */
namespace TalroVia.Application.Printing;

public sealed record PrinterProfile
{
    public const int MinimumCharactersPerLine = 24;
    public const int MaximumCharactersPerLine = 160;
    public const int MinimumFeedLinesBeforeCut = 5;
    public const int DefaultDotsPerInch = 203;

    private PrinterProfile(
        PaperWidth width,
        int charactersPerLine,
        CutBehaviour cut,
        int feedLinesBeforeCut,
        int drawerKickPulseMilliseconds,
        bool drawerAttached,
        PrinterLanguage language,
        int dotsPerInch)
    {
        Width = width;
        CharactersPerLine = charactersPerLine;
        Cut = cut;
        FeedLinesBeforeCut = feedLinesBeforeCut;
        DrawerKickPulseMilliseconds = drawerKickPulseMilliseconds;
        DrawerAttached = drawerAttached;
        Language = language;
        DotsPerInch = dotsPerInch;
    }

    public PaperWidth Width { get; }

    public int CharactersPerLine { get; }

    public CutBehaviour Cut { get; }

    public int FeedLinesBeforeCut { get; }

    public int DrawerKickPulseMilliseconds { get; }

    public bool DrawerAttached { get; }

    public PrinterLanguage Language { get; }

    public int DotsPerInch { get; }

    /// <summary>
    /// Each known width maps to a column count inside Create's 24 to 160 range, with the label roll
    /// sitting exactly on the minimum. An unlisted width throws here, before any profile is built.
    /// </summary>
    public static int DefaultCharactersPerLine(PaperWidth width) => width switch
    {
        PaperWidth.Mm58 => 32,
        PaperWidth.Mm80 => 48,
        PaperWidth.LabelRoll => MinimumCharactersPerLine,
        PaperWidth.A4 => 80,
        _ => throw new ArgumentOutOfRangeException(nameof(width))
    };

    public static PrinterProfile Create(
        PaperWidth width,
        int charactersPerLine,
        CutBehaviour cut = CutBehaviour.Partial,
        int feedLinesBeforeCut = MinimumFeedLinesBeforeCut,
        int drawerKickPulseMilliseconds = 100,
        bool drawerAttached = false,
        PrinterLanguage language = PrinterLanguage.EscPos,
        int dotsPerInch = DefaultDotsPerInch)
    {
        // The checks run in a fixed order, so a call with both a bad dots-per-inch and a bad
        // column count reports the dots-per-inch.
        if (dotsPerInch is < 100 or > 1200)
        {
            throw new ArgumentOutOfRangeException(
                nameof(dotsPerInch),
                dotsPerInch,
                "A thermal head is between 100 and 1200 dots per inch. The figure decides whether a scannable barcode fits a shop's stock (BR8), so a value outside that range is a typing mistake rather than a device.");
        }

        if (charactersPerLine is < MinimumCharactersPerLine or > MaximumCharactersPerLine)
        {
            throw new ArgumentOutOfRangeException(
                nameof(charactersPerLine),
                charactersPerLine,
                FormattableString.Invariant($"A receipt is laid out between {MinimumCharactersPerLine} and {MaximumCharactersPerLine} columns. Narrower than that, a money row cannot hold a label and an amount at once and the document stops being a receipt."));
        }

        // Feed lines are limited to 0 to 16, and unlike the other checks this failure carries no
        // message.
        if (feedLinesBeforeCut is < 0 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(feedLinesBeforeCut), feedLinesBeforeCut, null);
        }

        // The default of 100 ms is 50 steps of 2 ms, well inside the range.
        if (drawerKickPulseMilliseconds is < 2 or > 510)
        {
            throw new ArgumentOutOfRangeException(
                nameof(drawerKickPulseMilliseconds),
                drawerKickPulseMilliseconds,
                "The ESC/POS kick pulse is one byte of 2 ms steps, so it expresses 2 to 510 ms and nothing outside it.");
        }

        return new PrinterProfile(
            width,
            charactersPerLine,
            cut,
            feedLinesBeforeCut,
            drawerKickPulseMilliseconds,
            drawerAttached,
            language,
            dotsPerInch);
    }

    /// <summary>
    /// For example, Mm80 gives 48 columns, a partial cut, 5 feed lines, a 100 ms pulse, no drawer,
    /// ESC/POS and 203 dots per inch. The last two come from Create's own parameter defaults.
    /// </summary>
    public static PrinterProfile ForWidth(PaperWidth width) => Create(
        width,
        DefaultCharactersPerLine(width),
        CutBehaviour.Partial,
        MinimumFeedLinesBeforeCut,
        100,
        false);
}
