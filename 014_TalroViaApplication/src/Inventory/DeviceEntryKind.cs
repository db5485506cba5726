using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The kind of event a device ledger entry records (mig 017) — one
/// value per movement kind, not one shared. Mirrored number-for-number on
/// DeviceMovementKind: the database CHECK allows
/// 1..17; <c>RemovedByCorrection</c> is the hole left where the withdrawn
/// Corgi advisory once sat — its number is never reused and the name stays,
/// as reserved, because a database from the interim could have a row in it.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceEntryKind
{
    /// <summary>
    /// Values 1 to 17 must match DeviceMovementKind number for number; never renumber them or reuse
    /// a number.
    /// </summary>
    CameIn = 1,
    Sold = 2,
    CameBack = 3,
    ReturnedToSupplier = 4,
    WrittenOff = 5,
    Transferred = 6,
    RestoredToStock = 7,
    /// <summary>
    /// Reserved: older databases may still hold rows with this value.
    /// </summary>
    RemovedByCorrection = 8,
    AdjustedIn = 9,
    AdjustedOut = 10,
    Checked = 11,
    PriceChanged = 12,
    FactsChanged = 13,
    VariantChanged = 14,
    SentToSupplier = 15,
    BackFromSupplier = 16,
    CostCorrected = 17,

    /// <summary>A withdrawal correcting an issue — a receipt someone deleted took its rows with it, and the count and the unit that should have reversed them were never touched, so a person voids the document instead. Never mistaken for a sale's own voiding.</summary>
    ReturnVoided = 18
}
