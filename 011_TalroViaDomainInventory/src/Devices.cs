using TalroVia.Core;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One UNIT being listed — the shape a stocktaking event and the receipt form agree on.
/// </summary>
/// <remarks>
/// <para><b>Codes is the whole identity</b>: every code the unit carries. Per-unit price,
/// condition, battery, note and facts are optional overrides, null when not given.
/// <paramref name="ReadmitSerialUid"/> names an existing serial the unit is read back into.</para>
/// </remarks>
public sealed record DeviceUnitEntry(
    IReadOnlyList<DeviceCode> Codes,
    DeviceCondition? Condition = null,
    Money? SellingPrice = null,
    Money? MinPrice = null,
    int? BatteryHealthPercent = null,
    int? BatteryCycleCount = null,
    string ConditionNote = "",
    DeviceFacts? Facts = null,
    Guid? ReadmitSerialUid = null);

/// <summary>
/// Decides which details a named unit of merchandise is still missing.
/// </summary>
[EditionFeature(Feature.Register)]
public static class DeviceCompleteness
{
    /// <summary>
    /// Whether a named unit is still missing its Price. A positive price of the unit's own
    /// answers it; otherwise the product's positive price does, except for a unit bought from
    /// a customer, which needs a price of its own.
    /// </summary>
    public static DeviceGaps Gaps(
        bool boughtFromCustomer, Money? ownPrice, Money? productPrice)
    {
        // Price is the only gap this method can report, so the result is either None or Price.
        var gaps = DeviceGaps.None;
        // A price only counts when it is above zero; null, zero and negative amounts all leave the
        // gap open. For example, an own price of zero with a product price of 5.00 is answered for
        // stock the shop bought in, but still open for a unit bought from a customer.
        var answered = ownPrice is { ScaledUnits: > 0 }
            || (!boughtFromCustomer && productPrice is { ScaledUnits: > 0 });
        if (!answered) gaps |= DeviceGaps.Price;
        return gaps;
    }

    /// <summary>The <see cref="DeviceGaps.Price"/> bit of <see cref="Gaps"/>.</summary>
    public static bool NeedsPrice(
        bool boughtFromCustomer, Money? ownPrice, Money? productPrice)
    {
        // Returns the same answer as Gaps, so both stay in step when the rule changes.
        return Gaps(boughtFromCustomer, ownPrice, productPrice).HasFlag(DeviceGaps.Price);
    }
}

/// <summary>
/// A row of the audit trail: what happened to a serial, when, on which business day, by whom,
/// with a note, the facts as JSON and an optional document.
/// </summary>
[EditionFeature(Feature.Register)]
public sealed record DeviceEvent(
    Guid Uid, Guid SerialUid, DeviceEventKind Kind,
    DateTimeOffset At, DateOnly BusinessDay, Guid Actor,
    string Note, string FactsJson, Guid? DocumentUid);

/// <summary>
/// One fact an operator noted for a device event: its kind, a note, the facts as JSON and an
/// optional document.
/// </summary>
[EditionFeature(Feature.Register)]
public sealed record DeviceEventDraft(
    DeviceEventKind Kind, string Note, string FactsJson, Guid? DocumentUid = null);
