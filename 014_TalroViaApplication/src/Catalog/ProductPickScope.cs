namespace TalroVia.Application.Catalog;

/// <summary>Which products a picker offers and how many.</summary>
/// <param name="Search">The kind of product the picker takes.</param>
/// <param name="IncludeArchived">Archived products are offered too.</param>
/// <param name="ListVariants">A family row carries its variants.</param>
/// <param name="Limit">At most this many rows; 0 takes <see cref="DefaultLimit"/>.</param>
/// <param name="Only">When set, only these products.</param>
/// <param name="ExpandPacks">A pack a product is sold in is offered as its own row.</param>
public readonly record struct ProductPickScope(
    ProductSearchScope Search,
    bool IncludeArchived,
    bool ListVariants,
    int Limit,
    IReadOnlySet<Guid>? Only,
    bool ExpandPacks)
{
    /// <summary>The rows a picker shows when it sets no limit.</summary>
    public const int DefaultLimit = 50;

    /// <summary>Any active product.</summary>
    public static ProductPickScope Any { get; } = new(ProductSearchScope.All, false, false, 0, null, false);

    /// <summary>Products whose stock is kept, for counts and transfers.</summary>
    public static ProductPickScope StockTracked { get; } = Any with { Search = ProductSearchScope.StockTracked };

    /// <summary>Main products tracked by serial number, for adding serials.</summary>
    public static ProductPickScope SerialTrackedMain { get; } = Any with { Search = ProductSearchScope.SerialTrackedMain };

    /// <summary>A filter that finds a product in any state, listed with its variants.</summary>
    public static ProductPickScope FilterFind { get; } = Any with { IncludeArchived = true, ListVariants = true };

    /// <summary>The limit the search is asked for.</summary>
    public int EffectiveLimit => Limit > 0 ? Limit : DefaultLimit;
}
