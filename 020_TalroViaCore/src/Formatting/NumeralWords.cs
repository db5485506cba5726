namespace TalroVia.Core.Formatting;

/// <summary>
/// The vocabulary an amount is written out in words with (<see cref="AmountInWords"/>): a word for
/// every value below a hundred, the hundred, the scale words of both grouping systems, and the
/// currency the words name.
/// <para>
/// Like <see cref="CalendarNames"/> it carries its words whole rather than naming a culture, so an
/// amount reads the same on every machine. A bundle is for one currency only: the words for its
/// unit and subunit are no use for another's money.
/// </para>
/// </summary>
public sealed class NumeralWords
{
    /// <summary>The number of words <see cref="Numbers"/> holds: one for each value 0 to 99.</summary>
    private const int WordsBelowHundred = 100;

    /// <summary>The most subunit decimals a bundle may declare, the money scale's four.</summary>
    private const int MaximumSubunitDecimals = 4;

    /// <summary>Words are given whole, not derived; every list is copied.</summary>
    public NumeralWords(
        IReadOnlyList<string> numbers,
        string hundred,
        IReadOnlyList<string> westernScales,
        IReadOnlyList<string> southAsianScales,
        string minus,
        string and,
        string only,
        string currencyCode,
        string currency,
        string subunit,
        int subunitDecimals)
    {
        ArgumentNullException.ThrowIfNull(numbers);
        ArgumentNullException.ThrowIfNull(westernScales);
        ArgumentNullException.ThrowIfNull(southAsianScales);
        ArgumentNullException.ThrowIfNull(currencyCode);
        if (numbers.Count != WordsBelowHundred)
        {
            throw new ArgumentException("'numbers' must contain exactly one hundred entries, zero to ninety-nine.", nameof(numbers));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(subunitDecimals);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(subunitDecimals, MaximumSubunitDecimals);

        Numbers = Words(numbers, nameof(numbers));
        WesternScales = Words(westernScales, nameof(westernScales));
        SouthAsianScales = Words(southAsianScales, nameof(southAsianScales));
        Hundred = Word(hundred, nameof(hundred));
        Minus = Word(minus, nameof(minus));
        And = Word(and, nameof(and));
        Only = Word(only, nameof(only));
        CurrencyCode = currencyCode;
        Currency = Word(currency, nameof(currency));
        Subunit = Word(subunit, nameof(subunit));
        SubunitDecimals = subunitDecimals;
    }

    /// <summary>The word for each value 0 to 99, indexed by the value.</summary>
    public IReadOnlyList<string> Numbers { get; }

    /// <summary>The word after a hundreds digit.</summary>
    public string Hundred { get; }

    /// <summary>The western scale words from the thousand up: thousand, million, billion, ...</summary>
    public IReadOnlyList<string> WesternScales { get; }

    /// <summary>The South-Asian scale words from the thousand up: thousand, lakh, crore, ...</summary>
    public IReadOnlyList<string> SouthAsianScales { get; }

    /// <summary>The word that opens a negative amount.</summary>
    public string Minus { get; }

    /// <summary>The word between the whole amount and its subunits.</summary>
    public string And { get; }

    /// <summary>The closing word that leaves no room to add to the sum.</summary>
    public string Only { get; }

    /// <summary>The ISO 4217 code of the currency these words name.</summary>
    public string CurrencyCode { get; }

    /// <summary>The word for the currency's unit, written before the amount.</summary>
    public string Currency { get; }

    /// <summary>The word for the currency's subunit, written after the subunit count.</summary>
    public string Subunit { get; }

    /// <summary>How many decimals the subunit expresses: two for paisa.</summary>
    public int SubunitDecimals { get; }

    /// <summary>English words for Pakistani rupees and paisa.</summary>
    public static NumeralWords English { get; } = new(
        numbers: EnglishNumbers(),
        hundred: "hundred",
        westernScales: ["thousand", "million", "billion", "trillion"],
        southAsianScales: ["thousand", "lakh", "crore", "arab", "kharab"],
        minus: "minus",
        and: "and",
        only: "only",
        currencyCode: "PKR",
        currency: "Rupees",
        subunit: "paisa",
        subunitDecimals: 2);

    /// <summary>Zero to ninety-nine in English, the tens hyphenated to their units.</summary>
    private static string[] EnglishNumbers()
    {
        string[] units =
        [
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
            "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        ];
        string[] tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

        var words = new string[WordsBelowHundred];
        for (var value = 0; value < WordsBelowHundred; value++)
        {
            words[value] = value < 20
                ? units[value]
                : value % 10 == 0 ? tens[value / 10] : tens[value / 10] + "-" + units[value % 10];
        }

        return words;
    }

    /// <summary>Copies a word list, refusing a blank entry: a blank word would print a gap in the sum.</summary>
    private static string[] Words(IReadOnlyList<string> values, string parameterName)
    {
        var copy = new string[values.Count];
        for (var i = 0; i < copy.Length; i++)
        {
            copy[i] = Word(values[i], parameterName);
        }

        return copy;
    }

    private static string Word(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"'{parameterName}' must not contain a blank word.", parameterName);
        }

        return value;
    }
}
