using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>The "how much?" question a held line waits on before it goes on the cart:
/// the product, the unit the quantity is typed in, and the unit price the amount is shown against.</summary>
/// <param name="Description">The product's display name, for whatever surface asks.</param>
/// <param name="Unit">The unit the typed quantity is read in; its places decide what may be typed.</param>
/// <param name="UnitPrice">The price of one <paramref name="Unit"/>, shown beside the question.</param>
/// <param name="UnitAbbreviation">The unit's short name, shown after the figure.</param>
public sealed record PendingQuantityPrompt(string Description, Unit Unit, Money UnitPrice, string UnitAbbreviation)
{
    /// <summary>
    /// True when the question counts whole items on a plain add rather than
    /// measuring a loose quantity.
    /// </summary>
    public bool IsCount { get; init; }
}
