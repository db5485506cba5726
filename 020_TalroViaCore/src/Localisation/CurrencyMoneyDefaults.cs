using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalroVia.Core.Localisation;

/// <summary>
/// What a currency is worth at the scale a till's tender is entered at — the quick-tender buttons, the
/// note and coin denominations. Defaults carried with the catalogue rather than decided in Branding:
/// which ticket values are useful cannot be derived from the exchange rate, so it is data, resolved here
/// by the currency a country is bound to and worked out from the figures the currency card shows.
/// </summary>
/// <remarks>
/// <b>Stored as a magnitude, not an amount in this currency's minor unit.</b> A magnitude
/// (<see cref="Magnitude"/>) is what the value is <i>at</i>: 110 Kenyan shillings, 25 000 Japanese
/// yen. The amount a till stores is that magnitude scaled to the currency's minor units, through
/// <see cref="At"/> and <see cref="MoneyDefaultScale.Apply"/>.
///
/// Keyed by code and resolved through the catalogue's bindings: every country that trades in a currency
/// gets the same figures without the code being repeated, and a currency with no catalogue country
/// simply has no entry and takes the reference defaults.
/// </remarks>
public sealed record CurrencyMoneyDefaults
{
    /// <summary>The reference magnitude (at minor unit 2) these figures were derived from.</summary>
    public const decimal ReferenceMagnitude = 1_000m;

    /// <summary>The ISO 4217 code of the reference currency.</summary>
    public static string ReferenceCurrencyCode => Formatting.FormatProfile.Default.Currency.Code;

    public required string CurrencyCode { get; init; }

    /// <summary>
    /// The magnitude of one reference (US-dollar) unit in this currency. Multiply by the currency's minor
    /// unit to get the amount to store; multiply by the reference minor unit (<see cref="MoneyDefaultScale.Reference"/>)
    /// to get the default set for the reference currency. See the type remarks.
    /// </summary>
    public required decimal Magnitude { get; init; }

    /// <summary>The quick-tender button amounts in the currency's own face unit.</summary>
    public required IReadOnlyList<decimal> QuickTenderSteps { get; init; }

    /// <summary>The note denominations in the currency's own face unit.</summary>
    public required IReadOnlyList<decimal> Notes { get; init; }

    /// <summary>The coin denominations in the currency's own face unit.</summary>
    public required IReadOnlyList<decimal> Coins { get; init; }

    /// <summary>Why these denominations, for the UI hint. Plain English; not translated.</summary>
    public required string Note { get; init; }

    /// <summary>The derivation sources, for the catalogue data tests.</summary>
    public required IReadOnlyList<string> Sources { get; init; }

    /// <summary>The quick-tender steps in the form the Branding setting stores: comma-separated face units.</summary>
    public string QuickTenderStepsText => Join(QuickTenderSteps);

    /// <summary>The note denominations in the form the Branding setting stores: comma-separated face units.</summary>
    public string NotesText => Join(Notes);

    /// <summary>The coin denominations in the form the Branding setting stores: comma-separated face units.</summary>
    public string CoinsText => Join(Coins);

    /// <summary>
    /// The scale the amounts below are worth at, for a currency trading at <paramref name="minorUnits"/>
    /// minor units. The stored values stay magnitude-only: convert only at the boundary where the millis
    /// scale (<c>CartLine.MILLI</c>) is applied.
    /// </summary>
    public MoneyDefaultScale At(int minorUnits) => new(Magnitude, minorUnits);

    /// <summary>Parses one of the storage strings (<see cref="QuickTenderStepsText"/> or the two below), or null when it is not usable.</summary>
    public static IReadOnlyList<decimal>? ReadList(string? text)
    {
        // Null text is "not usable". Text that is empty or only commas passes the loop and comes
        // back as an empty list, not null.
        if (text is null)
        {
            return null;
        }

        // De-duplicated: "40,10,10,50" reads as the distinct amounts 10, 40, 50. A repeated value would
        // otherwise be offered twice, and two buttons the cashier cannot tell apart produce the same
        // result, which is the trap the hint says these buttons exist to avoid.
        var values = new SortedSet<decimal>();
        // Empty pieces are skipped, so "10,,20" and a trailing comma still parse.
        foreach (var piece in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // One bad piece rejects the whole list rather than dropping it silently. No sign,
            // thousands separator or exponent is accepted, and the decimal point is always ".",
            // whatever the till's culture.
            if (!decimal.TryParse(piece, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0m)
            {
                return null;
            }

            values.Add(amount);
        }

        // Sorted ascending by the set, so the buttons always come out low to high, whatever order
        // they were typed in.
        return [.. values];
    }

    /// <summary>
    /// "0.####" drops trailing zeros and keeps at most four decimals: 10.50 writes "10.5" and 20.00
    /// writes "20". ReadList reads back what this writes.
    /// </summary>
    private static string Join(IReadOnlyList<decimal> values) =>
        string.Join(',', values.Select(value => value.ToString("0.####", CultureInfo.InvariantCulture)));
}

/// <summary>
/// A money amount's worth at a currency that trades at a given number of minor units — how the same
/// currency's defaults are derived from <see cref="CurrencyMoneyDefaults"/> magnitudes.
/// </summary>
/// <remarks>
/// The scale is the currency's minor-unit count rather than a bare decimal, and amounts are worked in the
/// system's 4-decimal units: a currency at fewer decimals is rounded to its own whole minor units.
/// </remarks>
public readonly record struct MoneyDefaultScale(decimal Magnitude, int MinorUnits)
{
    /// <summary>The reference scale: the US dollar's two decimals, where a magnitude is already what the amount reads.</summary>
    public static MoneyDefaultScale Reference { get; } = new(CurrencyMoneyDefaults.ReferenceMagnitude, 2);

    /// <summary>
    /// The amount a magnitude is worth at this scale, in 4-decimal units, rounded to whole minor units
    /// and never below one — every tender button and denomination must be payable, so a figure that
    /// rounds to nothing at a coarse scale becomes one minor unit, never a free (or a no-op) tender.
    /// </summary>
    public long Apply(long referenceScaledUnits)
    {
        // Zero is allowed and maps to zero below. A negative amount or a magnitude of zero or less
        // has no meaningful scale.
        ArgumentOutOfRangeException.ThrowIfNegative(referenceScaledUnits);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Magnitude);

        if (!Monetary.Currency.IsTradeableMinorUnits(MinorUnits))
        {
            throw new InvalidOperationException(FormattableString.Invariant($"A money default cannot be scaled to {MinorUnits} minor units; a currency trades at 0, 2 or 3."));
        }

        // Zero stays zero. Without this early return, the floor of one minor unit below would turn
        // an empty setting into a payable amount.
        if (referenceScaledUnits == 0)
        {
            return 0;
        }

        // The magnitude is relative to the reference 1 000. With 10 000 units and magnitude 110,
        // this gives 10 000 × 110 / 1 000 = 1 100 four-decimal units.
        var minorUnits = referenceScaledUnits * Magnitude / CurrencyMoneyDefaults.ReferenceMagnitude;
        var minorUnitInScaledUnits = MinorUnitInScaledUnits(MinorUnits);
        // Rounded to whole minor units of this currency. At 0 minor units, 1 100 / 10 000 = 0.11
        // rounds to 0. At 2 minor units, 1 100 / 100 = 11.
        var rounded = decimal.Round(minorUnits / minorUnitInScaledUnits, 0, MidpointRounding.AwayFromZero);
        // The floor of one minor unit lifts the 0-decimal case above to 10 000, one whole unit.
        // The 2-decimal case stays 11 × 100 = 1 100.
        return System.Math.Max(1L, (long)rounded) * minorUnitInScaledUnits;
    }

    /// <summary>
    /// The size of one minor unit in the 4-decimal units: 2 decimals gives 100, 3 gives 10, 0 gives
    /// 10 000. Four or more gives 1.
    /// </summary>
    private static long MinorUnitInScaledUnits(int minorUnits)
    {
        var unit = 1L;
        for (var index = minorUnits; index < 4; index++)
        {
            unit *= 10L;
        }

        return unit;
    }
}
