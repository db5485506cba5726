using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>The cover wiring carried to a device screen: the product's configured covers
/// and today's date (the covers' base). What the screen shows or checks never computes a
/// date itself.</summary>
[EditionFeature(Feature.DeviceWarranties)]
public sealed record DeviceWarrantyContext(Func<Guid, IReadOnlyList<WarrantyCover>> CoversOf, Func<DateOnly> Today)
{
    /// <summary>A context that knows no covers and whose date is the minimum date.</summary>
    public static DeviceWarrantyContext Refusing { get; } = new(_ => [], () => DateOnly.MinValue);

    /// <summary>Judge a carried-warranty change: nothing is a problem when the device has
    /// no cover ends at all, and only a changed end is judged.</summary>
    /// <param name="productUid">The uid of the product being judged.</param>
    /// <param name="condition">The device's current <see cref="DeviceCondition"/>.</param>
    /// <param name="after">The device's side facts after the change.</param>
    /// <param name="before">The device's side facts before the change.</param>
    /// <returns>The judgement; when there is a problem and its cover is known,
    /// <see cref="DeviceWarrantyJudgement.LatestEnd"/> carries the furthest end the cover may
    /// reach today.</returns>
    public DeviceWarrantyJudgement Judge(Guid productUid, DeviceCondition? condition, DeviceFacts after, DeviceFacts before)
    {
        // Only after is required. A null before means every end counts as changed.
        ArgumentNullException.ThrowIfNull(after);
        // Returning early here avoids loading the product's covers when there is nothing to judge.
        if (after.CoverEnds.Count == 0)
            return DeviceWarrantyJudgement.Fine;
        var covers = CoversOf(productUid);
        // Today is read once, so the check and the reported ceiling use the same date.
        var today = Today();
        var problem = DeviceWarranty.CheckCarried(covers, condition, after.CoverEnds, before?.CoverEnds, today, out var name);
        if (problem == DeviceWarrantyProblem.None)
            return DeviceWarrantyJudgement.Fine;
        // The fallback finds a cover of any kind by trimmed name. It covers names that CoverFor
        // refuses, such as a News cover, so a NotANewDeviceCover problem can still show a ceiling.
        // A null name gives no cover at all.
        var cover = name is null ? null : DeviceWarranty.CoverFor(covers, name)
            ?? covers.FirstOrDefault(each => string.Equals(each.Name.Trim(), name, StringComparison.Ordinal));
        return new DeviceWarrantyJudgement(problem, cover, cover is null ? null : DeviceWarranty.MaxEnd(cover, today), name);
    }
}

