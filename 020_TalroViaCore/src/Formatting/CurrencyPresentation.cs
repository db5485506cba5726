namespace TalroVia.Core.Formatting;

/// <summary>
/// How the currency is written beside an amount. The decoration each form gives is worked out by
/// <see cref="CurrencyDecoration.For"/>: the rupee forms apply to PKR, the symbol form follows the
/// configured symbol, and anything else prints the currency code after the number.
/// </summary>
public enum CurrencyPresentation
{
    /// <summary>The configured symbol, on its configured side and spacing (<see cref="FormatProfile.CurrencySymbol"/>).</summary>
    Symbol,

    /// <summary><c>Rs 1,250.00</c>: the rupee abbreviation before the number, without a stop.</summary>
    SymbolBefore,

    /// <summary><c>Rs. 1,250.00</c>: the rupee abbreviation before the number, with its stop. The shipped form.</summary>
    SymbolBeforeWithStop,

    /// <summary><c>₨ 1,250.00</c>: the rupee sign U+20A8 before the number.</summary>
    RupeeSign,

    /// <summary><c>1,250.00/-</c>: the local "only" mark after the number.</summary>
    LocalSuffix,

    /// <summary>The national form a currency other than the shipped one starts in.</summary>
    PrefixLocal,
}
