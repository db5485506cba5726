using TalroVia.Core.Monetary;

namespace TalroVia.Core.Formatting;

/// <summary>
/// How a currency appears in text: its affix (<c>Rs.</c>, <c>PKR</c>), which side it stands on, and
/// whether a space separates it from the number.
/// </summary>
/// <param name="Affix">The symbol or code printed.</param>
/// <param name="Before"><c>true</c> places it before the number; <c>false</c> after.</param>
/// <param name="Space"><c>true</c> separates the affix from the number.</param>
public readonly record struct CurrencyDecoration(string Affix, bool Before, bool Space)
{
    /// <summary>The rupee sign, U+20A8.</summary>
    public const string RupeeSign = "₨";

    /// <summary>
    /// The decoration for a presentation and a currency. A configured symbol governs the
    /// <see cref="CurrencyPresentation.Symbol"/> form, the rupee forms apply to PKR, and anything else
    /// is printed by its currency code after the number, separated by a space.
    /// </summary>
    /// <param name="presentation">How the currency is shown.</param>
    /// <param name="currency">The currency displayed.</param>
    /// <param name="configured">The authored decoration, when the tenant supplied one.</param>
    public static CurrencyDecoration For(
        CurrencyPresentation presentation, Currency currency, CurrencyDecoration? configured = default)
    {
        // An unspecified currency yields an empty code, so the fallback arm then prints an empty
        // affix rather than throwing.
        var code = currency.IsSpecified ? currency.Code : string.Empty;
        var isPkr = string.Equals(code, "PKR", StringComparison.Ordinal);

        // Arms are tried in order, so a configured symbol wins only for the Symbol form, and a
        // blank configured affix falls through to the currency code.
        return presentation switch
        {
            CurrencyPresentation.Symbol when configured is { } symbol && !string.IsNullOrWhiteSpace(symbol.Affix) => symbol,
            CurrencyPresentation.SymbolBeforeWithStop when isPkr => new("Rs.", Before: true, Space: true),
            CurrencyPresentation.SymbolBefore when isPkr => new("Rs", Before: true, Space: true),
            CurrencyPresentation.RupeeSign when isPkr => new(RupeeSign, Before: true, Space: true),
            CurrencyPresentation.LocalSuffix when isPkr => new("/-", Before: false, Space: false),
            _ => new(code, Before: false, Space: true),
        };
    }
}
