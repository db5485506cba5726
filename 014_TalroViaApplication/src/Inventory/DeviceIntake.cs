/*
 * Holds the facts and results for serial-tracked devices: a conflict record that can prefill
 * warranty dates from the device's latest sale, a cost-correction request and its write result,
 * and a check on a customer device line's codes and condition. Each type is tied to the
 * serial-selling edition feature.
 */
namespace TalroVia.Application.Inventory;

using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

[EditionFeature(Feature.SerialSelling)]
public sealed record DeviceConflictFacts(
    Guid SerialUid,
    string ProductName,
    DeviceType DeviceType,
    string LocationName,
    string SupplierName,
    DateOnly? CameInOn,
    DateOnly? LeftOn,
    string BuyerName,
    Money? SoldFor)
{
    public SoldWarranty? LastSale { get; init; }

    public DateOnly? LastSaleDay { get; init; }

    // The device's own warranty covers are never edited here, so the latest sale's snapshot stays what the
    // line was printed with.
    public IReadOnlyList<WarrantyCover> ProductCovers { get; init; } = Array.Empty<WarrantyCover>();

    public IReadOnlyDictionary<string, DateOnly> PrefillOn(DateOnly today)
    {
        var sale = LastSale;

        // With no recorded sale the map is empty; otherwise dates come from the sale snapshot, the
        // product's covers and the given day.
        return sale is null ? new Dictionary<string, DateOnly>() : DeviceWarranty.PrefillFromLastSale(sale, ProductCovers, today);
    }
}

[EditionFeature(Feature.SerialSelling)]
public sealed record DeviceCostCorrection(Guid SerialUid, Money NewCost, Guid ClientKey, string Reason);

// A re-cost is a document; a replayed key hands that document back untouched.
[EditionFeature(Feature.SerialSelling)]
public readonly record struct DeviceCostWrite(
    DeviceCostVerdict Verdict,
    Guid DocumentUid = default,
    string DocumentNumber = "",
    bool Replayed = false,
    Money? CostBefore = null,
    Money? CostAfter = null)
{
    public bool Corrected => Verdict == DeviceCostVerdict.Corrected;
}

[EditionFeature(Feature.SerialSelling)]
public static class DeviceCustomerRules
{
    public static SerialLineVerdict? Check(DeviceType type, IReadOnlyList<DeviceCode> codes, DeviceCondition? condition, bool? locksCleared)
    {
        ArgumentNullException.ThrowIfNull(codes);

        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Repeats are found among the unified codes with ordinal comparison, and the first repeat
        // returns at once, before any type-specific rule.
        foreach (var code in DeviceCodes.Unify(codes))
        {
            if (!seen.Add(code.Code))
            {
                return SerialLineVerdict.RepeatedOnDevice;
            }
        }

        // Any other device type passes as soon as its codes have no repeats.
        if (type is not (DeviceType.Phone or DeviceType.Tablet or DeviceType.Laptop))
        {
            return null;
        }

        if (!codes.Any(each => each.Kind == DeviceCodeKind.SerialNumber))
        {
            return SerialLineVerdict.SerialNumberRequired;
        }

        // A phone needs both a serial number and an IMEI, so the serial check runs first.
        if (type == DeviceType.Phone && !DeviceCodes.CarriesImei(codes))
        {
            return SerialLineVerdict.ImeiRequired;
        }

        // Only sealed-new devices skip this; otherwise locksCleared must be exactly true, so null
        // fails too.
        if (condition != DeviceCondition.NewSealed && locksCleared != true)
        {
            return SerialLineVerdict.LocksNotCleared;
        }

        return null;
    }
}
