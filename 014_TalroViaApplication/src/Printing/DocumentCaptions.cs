using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// The language-dependent values a <see cref="ReceiptDocument"/> carries — shop name, heading,
/// the captions by key and the way amounts are rendered. A missing caption or renderer prints as
/// empty text.
/// </summary>
public sealed record DocumentCaptions(
    string ShopName,
    string Heading,
    IReadOnlyDictionary<string, string> Captions,
    Func<Money, string> Render)
{
    /// <summary>
    /// A null dictionary or an unknown key both yield empty text instead of throwing.
    /// </summary>
    public string Of(string key) => Captions is not null && Captions.TryGetValue(key, out var v) ? v : string.Empty;

    /// <summary>
    /// A null renderer yields empty text, as does a renderer that returns null.
    /// </summary>
    public string Amount(Money amount) => Render?.Invoke(amount) ?? string.Empty;
}
