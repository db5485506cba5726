namespace TalroVia.Application.Catalog;

/// <summary>What a picker's search found; <see cref="Refused"/> when the user may not search the catalogue.</summary>
public readonly record struct ProductPickResult(IReadOnlyList<ProductPick> Picks, bool Refused)
{
    /// <summary>The refusal: nothing found because the search was not allowed.</summary>
    public static ProductPickResult Denied { get; } = new([], true);
}
