using System.Collections.Immutable;
using System.Linq;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One physical unit: its codes and lifetime breadcrumbs. Pooled or serialized.
/// </summary>
public sealed record Serial(
    Guid Uid,
    Guid ProductUid,
    string SerialNo,
    IReadOnlyList<DeviceCode> Codes,
    SerialState State,
    Guid? LocationUid,
    Guid? SoldSaleLineUid,
    TalroVia.Core.Monetary.Money? ReceivedCost,
    Guid? SupplierUid,
    Guid? ReceiptUid,
    // What goes on the price label. Nullable — a unit received without a price stays
    // unpriced until priced.
    TalroVia.Core.Monetary.Money? SellingPrice = null,
    int? BatteryHealthPercent = null,   // 0..100; null = empty
    int? BatteryCycleCount = null,      // charge cycles; null = empty
    string ConditionNote = "",          // free-text ("scratch on corner"); "" = empty
    // The condition bucket; null = never assessed.
    // MinPrice — the floor a cashier can't sell below without a supervisor.
    DeviceCondition? Condition = null,
    TalroVia.Core.Monetary.Money? MinPrice = null,
    // The kind-specific fact sheet (CAPACITY / COLOR / STORAGE / BOX / CABLE / CHARGER /
    // ADAPTER / ADDITIONAL ACCESSORY…); null = empty.
    DeviceFacts? Facts = null,
    // What the unit actually cost this business. Null for units with no buy price
    // (customer-bought phones, opening stock).
    TalroVia.Core.Monetary.Money? Cost = null,
    // Set when a supplier return re-priced a still-stocked unit's COST, so the serial
    // itself must not be repriced a second time.
    bool CostCarriedOver = false,
    // When this serial physically arrived.
    DateTimeOffset? ReceivedAt = null)
{
    /// <summary>The unit's codes, normalised so the serial number leads (see <see cref="WithPrimary"/>).</summary>
    public IReadOnlyList<DeviceCode> Codes { get; init; } = WithPrimary(SerialNo, Codes);

    /// <summary>
    /// Value equality by store data — <see cref="Facts"/> is compared through
    /// <see cref="FactsJson"/>, as DeviceFacts carries no value equality.
    /// </summary>
    public bool Equals(Serial? other) =>
        other is not null
        && Uid == other.Uid
        && ProductUid == other.ProductUid
        && string.Equals(SerialNo, other.SerialNo, StringComparison.Ordinal)
        && Codes.SequenceEqual(other.Codes)
        && State == other.State
        && LocationUid == other.LocationUid
        && SoldSaleLineUid == other.SoldSaleLineUid
        && ReceivedCost == other.ReceivedCost
        && SupplierUid == other.SupplierUid
        && ReceiptUid == other.ReceiptUid
        && SellingPrice == other.SellingPrice
        && BatteryHealthPercent == other.BatteryHealthPercent
        && BatteryCycleCount == other.BatteryCycleCount
        && string.Equals(ConditionNote, other.ConditionNote, StringComparison.Ordinal)
        && Condition == other.Condition
        && MinPrice == other.MinPrice
        && string.Equals(FactsJson, other.FactsJson, StringComparison.Ordinal)
        && Cost == other.Cost
        && CostCarriedOver == other.CostCarriedOver;

    /// <summary>Hash over a subset of the equality members.</summary>
    public override int GetHashCode()
    {
        // Only a subset of the equality members feeds the hash, which stays consistent because
        // every member added here is also compared in Equals. Members left out (prices, battery,
        // facts, condition) only widen collisions, never break equal-means-equal-hash.
        var hash = new HashCode();
        // BoughtFromCustomer and ReceivedAt are not part of Equals, so they are left out here too;
        // adding either here without adding it to Equals would break the hash contract.
        hash.Add(Uid);
        hash.Add(ProductUid);
        // Ordinal comparer matches the ordinal SerialNo comparison in Equals, so case-differing
        // serial numbers hash apart just as they compare unequal.
        hash.Add(SerialNo, StringComparer.Ordinal);
        // Codes are hashed element by element in order, matching the ordered SequenceEqual in
        // Equals; hashing the list reference would give equal serials different hashes.
        foreach (var code in Codes) hash.Add(code);
        hash.Add(State);
        hash.Add(LocationUid);
        hash.Add(SoldSaleLineUid);
        // ReceivedCost and Cost are both nullable Money; a null and a zero amount hash as
        // different values, in line with == in Equals.
        hash.Add(ReceivedCost);
        hash.Add(Cost);
        return hash.ToHashCode();
    }

    /// <summary>The serial number is <see cref="Codes"/>[0] (see <see cref="DeviceCodes"/>);
    /// this is the rest — the IMEI, the remembered supplier IDs. Empty when there's only the
    /// one (an accessory, a cable).</summary>
    public IReadOnlyList<DeviceCode> OtherCodes => Codes.Count > 1 ? [.. Codes.Skip(1)] : [];

    /// <summary>
    /// <see cref="OtherCodes"/> as display text — <see cref="DeviceCodes.Join"/>'s
    /// "&lt;supplier code&gt; · IMEI: &lt;imei&gt;".
    /// </summary>
    public string OtherCodesText => DeviceCodes.Join(OtherCodes);

    /// <summary>
    /// <paramref name="codes"/> normalised to a primary unique code (never loses the serial
    /// number): when the first entry already is the serial number it keeps its place, else
    /// the serial number leads — then <see cref="DeviceCodes.Unify"/>.
    /// </summary>
    private static IReadOnlyList<DeviceCode> WithPrimary(
        string serialNo, IReadOnlyList<DeviceCode>? codes) =>
        (codes is { Count: > 0 } && string.Equals(
            codes[0].Code, serialNo, StringComparison.Ordinal))
            ? DeviceCodes.Unify(codes)
            : DeviceCodes.Unify([new DeviceCode(serialNo, DeviceCodeKind.SerialNumber), .. codes ?? []]);

    /// <summary>
    /// The kind-specific fact sheet; <see cref="DeviceFacts.Empty"/> when none was given.
    /// </summary>
    public DeviceFacts Facts { get; init; } = Facts ?? DeviceFacts.Empty;

    /// <summary>
    /// True when the unit was bought FROM A CUSTOMER rather than from a supplier —
    /// not a constructor value, set by the loader.
    /// </summary>
    public bool BoughtFromCustomer { get; init; }

    /// <summary>The store form of <see cref="Facts"/>.</summary>
    public string FactsJson => Facts.ToJson();
}
