namespace TalroVia.Application.Catalog.Search;

/// One attribute's allowed values among the products a filtered find matches.
public sealed record FindFilterAttributeChoices(string Name, IReadOnlyList<string> Values);

/// The filter groups a filtered find can still narrow by: categories,
/// brands and attributes.
public sealed record FindFilterValues(
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Brands,
    IReadOnlyList<FindFilterAttributeChoices> Attributes)
{
    /// <summary>
    /// Shared instance with no choices in any group.
    /// </summary>
    public static FindFilterValues Empty { get; } = new([], [], []);
}

/// One picked attribute value.
public readonly record struct FindOptionPick(string Attribute, string Value);
