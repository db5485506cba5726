using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One device's timeline folded into its rounds — one stay at this location from arrival
/// to departure.
/// </summary>
/// <param name="Index">Position within the device's history, from zero.</param>
/// <param name="Outcome">Finished or still open.</param>
/// <param name="CameIn">Arrival.</param>
/// <param name="LastSale">The last paid sale, when there was one.</param>
/// <param name="LastCameBack">The last return, when there was one.</param>
/// <param name="Departure">Departure, when the round closed.</param>
/// <param name="Profit">The sales less what the returns gave back.</param>
/// <param name="Entries">The round's entries, in order.</param>
[EditionFeature(Feature.Ledger)]
public sealed record DeviceRound(
    int Index,
    DeviceRoundOutcome Outcome,
    DeviceTimelineEntry CameIn,
    DeviceTimelineEntry? LastSale,
    DeviceTimelineEntry? LastCameBack,
    DeviceTimelineEntry? Departure,
    Money? Profit,
    IReadOnlyList<DeviceTimelineEntry> Entries);
