using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// What preparing an adjustment came to: the prepared document, or the refusal that stopped it.
/// </summary>
internal sealed record PrepareOutcome(PreparedAdjustment? Prepared, AdjustmentOutcome? Refusal)
{
    internal static PrepareOutcome Ready(PreparedAdjustment prepared) => new(prepared, null);

    internal static PrepareOutcome Refused(AdjustmentOutcome refusal) => new(null, refusal);
}
