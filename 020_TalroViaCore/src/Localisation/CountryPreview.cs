using System;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

namespace TalroVia.Core.Localisation;

/// <summary>
/// What the currency card and the Business Profile show for a country: one row of worked samples that moves as
/// the figures are edited — the local currency's name, symbol and code, how a price and a large amount read,
/// how a date is written, where cash rounds. A card that only named the currency read as though the money
/// settings belonged to the currency, which is wrong: the same currency runs on different separators,
/// groups and rounding depending on what they share the currency with.
/// </summary>
/// <remarks>
/// Built from the same <see cref="FormatProfile"/> the sale itself is shown with, so a number the owner
/// edits off a receipt cannot be promised here a different way from the way the receipt prints it.
/// Sample figures (1 250 and 1 250 000) rather than zero, so the grouping has something to show; the date
/// is the one the caller passes.
/// </remarks>
public sealed record CountryPreview(
    string CurrencyName,
    string CurrencyCode,
    string PriceSample,
    string LargeAmountSample,
    string DateSample,
    string? CashRoundingSample)
{
    private const decimal PriceExample = 1_250m;
    private const decimal LargeExample = 1_250_000m;

    /// <summary>
    /// Samples are built fresh from the preset on every call, so the row follows edits without
    /// caching. An edit takes effect the next time the card calls this.
    /// </summary>
    public static CountryPreview For(CountryPreset preset, DateOnly sampleDate)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // The currency takes the preset's minor units, so the amount, the profile and the
        // cash-rounding sample all round to the same number of decimals.
        var currency = Currency.Create(preset.CurrencyCode, preset.MinorUnits);
        // Only digits, grouping, separators and the date pattern come from the preset. Sign form,
        // digit script and rounding are fixed here, and the symbol is placed by hand below rather
        // than by this profile.
        var profile = new FormatProfile(
            currency,
            CurrencyPresentation.SymbolBefore,
            preset.MinorUnits,
            preset.Grouping,
            SingleChar(preset.GroupSeparator, ','),
            SingleChar(preset.DecimalSeparator, '.'),
            NegativeForm.Minus,
            DigitScript.Latin,
            RoundingMode.AwayFromZero,
            preset.DatePattern,
            preset.TwelveHourClock);

        // The symbol is the preset's own, and which side it goes on and whether a space keeps it apart are
        // the preset's choice; an empty symbol leaves the bare amount.
        var amount = ValueFormat.AmountPlain(Money.FromDecimal(PriceExample, currency), profile);
        // For example, symbol "KSh" before the amount with a space gives "KSh 1,250.00". Symbol
        // after with no space gives "1.250,00€".
        var priceSample = preset.SymbolBefore
            ? preset.CurrencySymbol + (preset.SymbolSpace ? " " : string.Empty) + amount
            : amount + (preset.SymbolSpace ? " " : string.Empty) + preset.CurrencySymbol;

        var name = preset.CurrencyName;
        var code = preset.CurrencyCode;
        var price = priceSample;
        var large = ValueFormat.Number(LargeExample, 0, profile);
        var date = ValueFormat.BusinessDate(sampleDate, profile);

        // Null when the preset has no cash rounding or a step of zero or less, so the card can
        // hide the row instead of showing a zero step.
        string? rounding = preset.CashRounding is > 0m
            ? ValueFormat.AmountPlain(Money.FromDecimal(preset.CashRounding.Value, currency), profile)
            : null;

        return new CountryPreview(name, code, price, large, date, rounding);
    }

    /// <summary>
    /// Only the first character of a longer separator is used. An empty separator falls back to the
    /// reference comma or point.
    /// </summary>
    private static char SingleChar(string separator, char fallback) =>
        separator.Length > 0 ? separator[0] : fallback;
}
