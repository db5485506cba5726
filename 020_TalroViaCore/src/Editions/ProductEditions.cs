namespace TalroVia.Core.Editions;

/// <summary>
/// Reads the orderings the entitlement rule is built on.
/// </summary>
public static class ProductEditions
{
    /// <summary>The higher of two editions.</summary>
    /// <param name="first">One edition.</param>
    /// <param name="second">Another.</param>
    public static ProductEdition Higher(ProductEdition first, ProductEdition second) =>
        first >= second ? first : second;

    /// <summary>
    /// Parses an edition by name, without accepting a number: a stored integer is evidence of a bug
    /// and must not be renumbered into a different edition. The register's global invariant
    /// GI-007: an edition is read by its enum name. A stored number is evidence of a bug and is
    /// refused here, not coerced.
    /// </summary>
    /// <param name="name">The name.</param>
    public static ProductEdition? Parse(string name) => name switch
    {
        nameof(ProductEdition.Lite) => ProductEdition.Lite,
        nameof(ProductEdition.Basic) => ProductEdition.Basic,
        nameof(ProductEdition.Professional) => ProductEdition.Professional,
        _ => null,
    };
}
