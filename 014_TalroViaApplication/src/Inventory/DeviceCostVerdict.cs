using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of correcting a device unit's cost; anything but Corrected leaves the cost unchanged.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCostVerdict
{
    /// <summary>The unit's unit cost was corrected.</summary>
    Corrected = 1,

    /// <summary>No unit with that serial in this shop.</summary>
    UnknownSerial,

    /// <summary>The unit is not in a location that holds stock — it is in transit, or gone.</summary>
    UnitNotHeld,

    /// <summary>The unit is in stock but its bin is unknown — no valuation layer exists to correct.</summary>
    UnitHasNoLocation,

    /// <summary>The unit's unit cost is not known — only estimated (marked <c>CostKnown = false</c>).</summary>
    UnitCostUnknown,

    /// <summary>The entered cost is exactly what the unit is already valued at.</summary>
    NoChange,

    /// <summary>A negative cost has no business being recorded.</summary>
    CostNegative,

    /// <summary>The amount was given in a currency this shop does not use.</summary>
    WrongCurrency,

    /// <summary>A reason is required — the correction is signed by the person who made it.</summary>
    ReasonRequired,

    /// <summary>Too long for the column — the rest would have cost the correction its trailing entry.</summary>
    ReasonTooLong,

    /// <summary>A client key is required — entries are idempotent by it, so sharing one loses a correction silently.</summary>
    ClientKeyRequired,

    /// <summary>No numbering series — the correction could not be given a number.</summary>
    NoNumberingSeries,

    /// <summary>The shop says the cost was different between showing it and answering — the correction refuses rather than writing a value the person never saw the move from.</summary>
    ChangedMeanwhile,

    /// <summary>The unit's cost is set by a receipt whose value it shares — a change here would say one cost while the receipt, and every layer under it, still carried the other. The one route left is the trade-in document, which corrects them together and answers to its own activity.</summary>
    CostFixedByTradeIn
}
