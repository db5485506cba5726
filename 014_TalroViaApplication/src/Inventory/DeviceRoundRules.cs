using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// How the stock ledger's own evidence is read back by the device's clock.
/// </summary>
[EditionFeature(Feature.Inventory)]
public static class DeviceRoundRules
{
    /// <summary>
    /// What one stock movement did to its device's clock, or nothing.
    /// </summary>
    public static DeviceEntryKind? KindOfMovement(MovementReason reason, bool increase)
    {
        // The direction decides the kind: Correction is RestoredToStock going in and
        // RemovedByCorrection going out, and TransferIn and TransferOut both read as Transferred.
        // Any reason not named falls to AdjustedIn or AdjustedOut.
        return increase
            ? reason switch
            {
                MovementReason.PurchaseReceipt or MovementReason.OpeningStock => DeviceEntryKind.CameIn,
                MovementReason.SaleReturn or MovementReason.VoidReversal => DeviceEntryKind.CameBack,
                MovementReason.TransferIn => DeviceEntryKind.Transferred,
                MovementReason.Correction => DeviceEntryKind.RestoredToStock,
                _ => DeviceEntryKind.AdjustedIn
            }
            : reason switch
            {
                MovementReason.Sale => DeviceEntryKind.Sold,
                MovementReason.PurchaseReturn => DeviceEntryKind.ReturnedToSupplier,
                MovementReason.TransferOut => DeviceEntryKind.Transferred,
                MovementReason.Damage or MovementReason.LossOrTheft or MovementReason.ExpiryWriteOff or MovementReason.InternalUse or MovementReason.SampleOrTesting
                    or MovementReason.Donation or MovementReason.AssemblyConsume => DeviceEntryKind.WrittenOff,
                MovementReason.Correction => DeviceEntryKind.RemovedByCorrection,
                _ => DeviceEntryKind.AdjustedOut
            };
    }

    /// <summary>
    /// A sale return taken back out of stock by its own return source is told
    /// apart as the return being voided. Every other movement is read by the
    /// rule above.
    /// </summary>
    public static DeviceEntryKind? KindOfMovement(MovementReason reason, bool increase, StockSourceType source) =>
        source == StockSourceType.SaleReturn && reason == MovementReason.SaleReturn && !increase
            ? DeviceEntryKind.ReturnVoided
            : KindOfMovement(reason, increase);

    /// <summary>The timeline kind of one device event.</summary>
    public static DeviceEntryKind KindOfEvent(DeviceEventKind kind) => kind switch
    {
        DeviceEventKind.Checked => DeviceEntryKind.Checked,
        DeviceEventKind.PriceChanged => DeviceEntryKind.PriceChanged,
        DeviceEventKind.FactsChanged => DeviceEntryKind.FactsChanged,
        DeviceEventKind.VariantChanged => DeviceEntryKind.VariantChanged,
        DeviceEventKind.SentToSupplier => DeviceEntryKind.SentToSupplier,
        DeviceEventKind.BackFromSupplier => DeviceEntryKind.BackFromSupplier,
        DeviceEventKind.CostCorrected => DeviceEntryKind.CostCorrected,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "A device event kind must say how the timeline words it.")
    };

    /// <summary>A departure takes the device off the shelves and closes the round it is in; every other movement stays inside the round it is in (or opens the first).</summary>
    public static bool IsDeparture(DeviceEntryKind kind) => kind switch
    {
        DeviceEntryKind.Sold or DeviceEntryKind.ReturnedToSupplier or DeviceEntryKind.ReturnVoided or
            DeviceEntryKind.WrittenOff or DeviceEntryKind.RemovedByCorrection or DeviceEntryKind.AdjustedOut => true,
        _ => false
    };

    /// <summary>A movement that puts the device back onto the shelves.</summary>
    public static bool IsReturnToShop(DeviceEntryKind kind) => kind is DeviceEntryKind.CameBack or DeviceEntryKind.RestoredToStock or DeviceEntryKind.AdjustedIn;

    /// <summary>
    /// The round every entry falls into, in the order the entries came: a device's
    /// first life is the round of the entries that opened it, and a new round opens
    /// with the next coming in once the shelves have been left. A return to the
    /// shop keeps the device inside the round it is in.
    /// </summary>
    public static int[] Assign(IReadOnlyList<DeviceEntryKind> chronological)
    {
        // Every entry gets a round number of 1 or more; an empty list gives an empty array.
        ArgumentNullException.ThrowIfNull(chronological);
        var rounds = new int[chronological.Count];
        var current = 0;
        // Starting open lets the first CameIn open round 1 instead of leaving it at 0.
        var open = true;
        for (var i = 0; i < chronological.Count; i++)
        {
            var kind = chronological[i];
            if (kind == DeviceEntryKind.CameIn)
            {
                // A CameIn opens a new round only while the device is off the shelves. CameIn,
                // Sold, CameIn gives 1, 1, 2, but CameIn, CameIn stays 1, 1.
                if (current == 0 | open) current++;
                open = false;
            }
            else
            {
                // A timeline that begins with anything but CameIn still falls into round 1.
                if (current == 0) current = 1;
                // A departure leaves the round open for the next CameIn; a return to the shop
                // closes it again, so a later CameIn stays in the same round.
                if (IsDeparture(kind)) open = true;
                else if (IsReturnToShop(kind)) open = false;
            }
            rounds[i] = current;
        }
        return rounds;
    }

    /// <summary>
    /// What a round ended as, read by its own final departure: a voided return
    /// counts as the sale it came back for, and any other departure is a
    /// write-off.
    /// </summary>
    public static DeviceRoundOutcome OutcomeOf(IReadOnlyList<DeviceEntryKind> chronological)
    {
        ArgumentNullException.ThrowIfNull(chronological);
        DeviceEntryKind? last = null;
        foreach (var kind in chronological)
        {
            // Coming back in cancels any earlier departure, so only a departure after the last
            // arrival decides the outcome. Sold, CameBack gives InShop.
            if (kind == DeviceEntryKind.CameIn || IsReturnToShop(kind)) last = null;
            else if (IsDeparture(kind)) last = kind;
        }
        // An empty list, or one with no departure, is InShop. ReturnVoided counts as Sold.
        // AdjustedOut, WrittenOff and RemovedByCorrection all count as WrittenOff.
        return last switch
        {
            null => DeviceRoundOutcome.InShop,
            DeviceEntryKind.Sold or DeviceEntryKind.ReturnVoided => DeviceRoundOutcome.Sold,
            DeviceEntryKind.ReturnedToSupplier => DeviceRoundOutcome.ReturnedToSupplier,
            _ => DeviceRoundOutcome.WrittenOff
        };
    }
}
