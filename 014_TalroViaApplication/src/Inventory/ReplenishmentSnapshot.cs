using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One product's as-set replenishment levels - what
/// {@link SetReplenishmentLevelsOperation} wraps and what
/// {@link ViewReplenishmentLevelsOperation} reads back, so a consumer reads and
/// writes one shape rather than two.
/// </summary>
/// <param name="AnyConfiguredAtLocation">Whether any replenishment level is configured at the location.</param>
/// <param name="Levels">The levels as set.</param>
[EditionFeature(Feature.InventoryCore)]
public readonly record struct ReplenishmentSnapshot(bool AnyConfiguredAtLocation, ReplenishmentLevels Levels);
