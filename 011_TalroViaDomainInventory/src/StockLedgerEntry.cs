using TalroVia.Core;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One signed row of the append-only stock ledger (the heart of the module).
/// You never update or delete one: any correction is a new entry (CorrectsUid)
/// whose signed quantity undoes the original. RuleLedgerIsSourceOfTruth
/// verifies "current stock = Σ ledger
/// quantities" and holds without exception, mistakes and corrections
/// included: a void without compensation or a blind edit would break it.
/// QuantityDelta and CostEffect carry THIS entry's own sign: positive on
/// IN/AdjustIn/a sale's returned portion (which undoes the sale's OUT) and
/// negative on OUT/AdjustOut/WasteRecorded/a returned vested portion.
/// BusinessDay is deterministic: the close routine takes the
/// canonical UTC instant and the site's tz and computes it (13.1); the
/// entity reads OccurredAt/BusinessDay as given, no clock.
/// </summary>
/// <param name="UnitCostApplied">0 when the movement carries no value
/// (corrections without a price, transfers between active locations, net
/// adjustments without a layer price) per 13.4.</param>
/// <param name="CorrectsUid">The entry this correction undoes; null for an
/// ordinary movement.</param>
public sealed record StockLedgerEntry(
    Guid Uid,
    Guid ProductUid,
    Guid LocationUid,
    Guid? BatchUid,
    Guid? SerialUid,
    Quantity QuantityDelta,
    Money UnitCostApplied,
    Money CostEffect,
    CostBasis Basis,
    MovementReason Reason,
    StockSourceType SourceType,
    Guid SourceUid,
    Guid? CorrectsUid,
    Guid UserUid,
    Guid? RegisterUid,
    DateTimeOffset OccurredAt,
    DateOnly BusinessDay);
