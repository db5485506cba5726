using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The product whose reorder levels are loaded: where they are saved back to, its name, its unit,
/// the stock on hand and the levels themselves.
/// </summary>
/// <param name="ProductUid">Where the levels are saved back to.</param>
/// <param name="Name">The title as it shows.</param>
/// <param name="Unit">What the quantities in Levels mean.</param>
/// <param name="OnHand">The stock read at load time; null when it is not known.</param>
/// <param name="Levels">The whole reorder row.</param>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ReorderLevelsSeed(
    Guid ProductUid,
    string Name,
    Unit Unit,
    Quantity? OnHand,
    ReorderListRow Levels);

/// <summary>
/// One catalogue match on the screen — a <see cref="ReorderLevelsSeed"/> already shaped for the page's
/// bind rather than handed to it.
/// </summary>
/// <param name="Seed">What activating this row raises the sheet over — the levels, the on-hand
/// figure, the unit.</param>
/// <param name="Detail">The row's second line.</param>
/// <param name="AddLabel">The unmatched row's text.</param>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ReorderFoundProduct(ReorderLevelsSeed Seed, string Detail, string AddLabel)
{
    /// <summary>
    /// The name of the seed's product.
    /// </summary>
    public string Name => Seed.Name;
}
