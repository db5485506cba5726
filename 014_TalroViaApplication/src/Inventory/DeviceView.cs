using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One device read back over its life, for the screen the cashier handed it to:
/// how it came in, where it is, and every round it has been through.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceView(
    DevicePassport Passport,
    IReadOnlyList<DeviceRound> Rounds,
    int TotalRounds,
    int PageIndex,
    int PageSize,
    bool ShowsCost,
    bool ShowsPta)
{
    /// <summary>Whether the role may correct the cost it is shown.</summary>
    public bool CanCorrectCost { get; init; }

    /// <summary>
    /// The same passport with what the permission does not allow blanked, for
    /// the cashier of a shop whose counter is not permitted to see the cost:
    /// the cost in the passport, the cost of every entry and the profit of the
    /// rounds. Blanked, not blocked: the device is still in front of the
    /// cashier. The carried-over flag is the shop's own word and travels with
    /// the cost it describes.
    /// </summary>
    public DeviceView WithoutCost() => this with
    {
        Passport = Passport with { Cost = null, CostCarriedOver = false },
        Rounds = [.. Rounds.Select(static round => round with
        {
            Profit = null,
            CameIn = round.CameIn is null ? null : round.CameIn with { Cost = null },
            LastSale = round.LastSale is null ? null : round.LastSale with { Cost = null },
            LastCameBack = round.LastCameBack is null ? null : round.LastCameBack with { Cost = null },
            Departure = round.Departure is null ? null : round.Departure with { Cost = null },
            Entries = [.. round.Entries.Select(static entry => entry with { Cost = null })]
        })],
        ShowsCost = false,
        CanCorrectCost = false
    };
}
