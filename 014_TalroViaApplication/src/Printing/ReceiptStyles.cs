using System.Collections.ObjectModel;

namespace TalroVia.Application.Printing;

/// <summary>
/// The receipt styles as the tokens Settings stores them under.
/// </summary>
public static class ReceiptStyles
{
    /// <summary>The token <paramref name="style"/> is stored under.</summary>
    public static string Token(ReceiptStyle style) => style switch
    {
        ReceiptStyle.Minimal => "minimal",
        ReceiptStyle.Compact => "compact",
        ReceiptStyle.Boxed => "boxed",
        ReceiptStyle.TaxColumn => "tax-column",
        _ => "standard",
    };

    /// <summary>Which style <paramref name="token"/> names, or <see cref="ReceiptStyle.Standard"/> for one this build does not know.</summary>
    public static ReceiptStyle Parse(string? token) => StringComparer.OrdinalIgnoreCase.Equals(token, "minimal") ? ReceiptStyle.Minimal
        : StringComparer.OrdinalIgnoreCase.Equals(token, "compact") ? ReceiptStyle.Compact
        : StringComparer.OrdinalIgnoreCase.Equals(token, "boxed") ? ReceiptStyle.Boxed
        : StringComparer.OrdinalIgnoreCase.Equals(token, "tax-column") ? ReceiptStyle.TaxColumn
        : ReceiptStyle.Standard;

    /// <summary>Checks <paramref name="section"/> against what <paramref name="style"/> gives up, for whoever saves a receipt design.</summary>
    /// <returns>True when the receipt keeps the section; false when the style drops it.</returns>
    public static bool Offers(ReceiptStyle style, ReceiptSection section) => style switch
    {
        ReceiptStyle.Minimal => section is not (ReceiptSection.Logo or ReceiptSection.Address or ReceiptSection.Code or ReceiptSection.Footer),
        ReceiptStyle.Compact => section is not (ReceiptSection.Logo or ReceiptSection.TaxByRate),
        _ => true,
    };

    /// <summary>The tokens in the order Settings lists the styles.</summary>
    public static IReadOnlyList<string> Tokens { get; } = new ReadOnlyCollection<string>(
    [
        "minimal",
        "compact",
        "standard",
        "boxed",
        "tax-column",
    ]);
}
