namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The tile colours a product may carry (the codes the product form saves) and the resource key of the brush
/// each one is drawn with.
/// </summary>
public static class ProductTileColours
{
    /// <summary>The codes the product form offers, besides the empty "no colour".</summary>
    public static IReadOnlyList<string> Codes { get; } = ["slate", "red", "amber", "lime", "cyan", "blue", "violet", "pink"];

    /// <summary>
    /// The brush resource for a saved colour code, e.g. <c>ProductTileAmberBrush</c> for <c>amber</c>; empty for no
    /// colour or a code the form does not offer.
    /// </summary>
    public static string BrushKeyFor(string? code)
    {
        var known = (code ?? string.Empty).Trim().ToLowerInvariant();
        if (!Codes.Contains(known)) return string.Empty;
        return "ProductTile" + char.ToUpperInvariant(known[0]) + known[1..] + "Brush";
    }
}
