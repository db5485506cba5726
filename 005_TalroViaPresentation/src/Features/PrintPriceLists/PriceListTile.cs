using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>
/// One tile of the "which prices" step: the retail prices (no group) or one customer group's prices,
/// with the line under its name and its number on the page.
/// </summary>
/// <param name="GroupUid">The customer group; <see cref="Guid.Empty"/> for the retail prices.</param>
/// <param name="Name">The tile's name.</param>
/// <param name="Line">The line under the name.</param>
/// <param name="Number">The tile's number on the page.</param>
[EditionFeature(Feature.PrintPriceLists)]
public sealed record PriceListTile(Guid GroupUid, string Name, string Line, string Number)
{
    /// <summary>Whether the tile stands for the retail prices rather than a group's.</summary>
    public bool IsRetail => GroupUid == Guid.Empty;
}
