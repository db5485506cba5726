namespace TalroVia.Application.Sales;

/// <summary>
/// A product-entry answer resolved to the units a <b>tail</b> reaches,
/// with the product fields the register needs so it never re-reads the snapshot it
/// was handed.
/// </summary>
/// <remarks>
/// Sales names no catalogue type, so this carries flat fields rather
/// than a <see cref="Domain.Catalog.Product"/> or a monetary type from another project.
/// </remarks>
public sealed record DeviceTailMatch(
    Guid UnitUid,
    Guid ProductUid,
    string Code,
    string ProductName,
    string Sku,
    string UnitCode,
    Core.Monetary.Money? Price,
    string Brand,
    string Category,
    int HeldCount,
    Domain.Inventory.DeviceCondition? Condition,
    bool? PtaApproved);

/// <summary>
/// What one read of product entry produced: the exact-code question, the tail a
/// model qualifier named, and — deliberately separate — never-bought suggestions.
/// </summary>
/// <remarks>
/// An empty field and one that matched nothing both leave <see cref="Search"/>
/// without hits and <see cref="Units"/> empty; only whether text was offered
/// tells them apart.
/// </remarks>
public sealed partial record FindProductAnswer(
    string Text,
    ProductEntrySearch Search,
    IReadOnlyList<DeviceTailMatch> Units,
    IReadOnlyList<Catalog.Search.SearchSuggestion> Suggestions)
{
    /// <summary>
    /// Shared empty answer with no text, no hits, no units and no suggestions.
    /// </summary>
    public static FindProductAnswer None { get; } = new(
        string.Empty,
        ProductEntrySearch.NoText,
        Array.Empty<DeviceTailMatch>(),
        Array.Empty<Catalog.Search.SearchSuggestion>());

    /// <summary>The search itself was refused for want of a permission, so no answer is an absence.</summary>
    public bool IsRefused => Search.Refusal.HasValue;

    /// <summary>Text was offered and resolved to nothing of any kind.</summary>
    public bool FoundNothing => Search.HadText && !Search.Refusal.HasValue
        && Search.Hits.Count == 0 && Units.Count == 0;
}
