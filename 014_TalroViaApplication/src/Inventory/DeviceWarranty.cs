using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>The device's own stamp at sale: which covers this sale gives it, when each of
/// its clocks begins and its warranty ends, and the carried-warranty questions the stub
/// asks. Pure decisions and data; no database.</summary>
[EditionFeature(Feature.DeviceWarranties)]
public static class DeviceWarranty
{
    /// <summary>The key under which a device's carried brand warranty is stored.</summary>
    public const string BrandWarrantyKey = "@brand";

    /// <summary>Whether a cover name is the brand warranty's key.</summary>
    public static bool IsBrandKey(string name) => WarrantyCopy.IsBrandKey(name);

    /// <summary>Whether the device counts as used: a used or imperfect device.</summary>
    public static bool IsUsed(DeviceCondition? condition) =>
        condition is DeviceCondition.Used or DeviceCondition.Refurbished;

    /// <summary>Whether the device's warranty clocks have already started before this sale:
    /// a returned, used or imperfect device.</summary>
    public static bool WarrantyAlreadyStarted(DeviceCondition? condition) =>
        condition is DeviceCondition.NewOpenBox or DeviceCondition.Used or
            DeviceCondition.Refurbished;

    /// <summary>What the sale stamps on the device: the product's covers the sale gives it,
    /// and for a device whose warranty already started, the carried brand warranty and each
    /// product cover it still runs from its own record.</summary>
    public static IReadOnlyList<WarrantyCopy> Resolve(IReadOnlyList<WarrantyCover> productCovers, bool serialTracked,
        DeviceCondition? condition, DeviceFacts facts, DateOnly saleDay)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        ArgumentNullException.ThrowIfNull(facts);
        // Devices without serials skip every condition rule: they take all the product's covers
        // from the sale day.
        if (!serialTracked)
            return WarrantyCopy.Take(productCovers, saleDay);

        var used = IsUsed(condition);
        var started = WarrantyAlreadyStarted(condition);
        var copies = new List<WarrantyCopy>();
        // A carried brand end is kept only if it falls on or after the sale day. An end equal to
        // the sale day still counts. The brand entry is listed first, ahead of the product covers.
        if (started && facts.CoverEnds.TryGetValue(BrandWarrantyKey, out var carried) && carried >= saleDay)
            copies.Add(CarriedBrand(carried));

        foreach (var cover in productCovers)
        {
            // Names are trimmed so they match the keys in the device's facts and the stored
            // copies.
            var name = cover.Name.Trim();
            if (GivenAtSale(cover, used, started))
            {
                // A cover given at sale gets no end yet. Its start is the sale day for FromSale
                // covers, or the device's recorded start otherwise.
                copies.Add(TakeOne(cover, name, saleDay, facts));
                continue;
            }

            // A NewDevices cover the sale doesn't give (the warranty already started) survives only
            // through its own recorded end, and only if that end hasn't passed by the sale day.
            // UsedDevices covers refused to a returned device are dropped outright.
            if (started && cover.For == WarrantyCoverFor.NewDevices &&
                facts.CoverEnds.TryGetValue(name, out var kept) && kept >= saleDay)
                copies.Add(new WarrantyCopy(cover.Kind, name, cover.Length, cover.Unit, cover.StartRule,
                    StartsOn: null, Ends: kept));
        }

        return copies;
    }

    /// <summary>What the receiving screen asks about a device's covers at intake, before
    /// the condition is chosen.</summary>
    public static DeviceWarrantyAsk AskedAtIntake(IReadOnlyList<WarrantyCover> productCovers, bool serialTracked)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        if (!serialTracked)
            return new DeviceWarrantyAsk([], [], null);

        var used = productCovers.Where(cover => cover.For == WarrantyCoverFor.NewDevices).ToArray();
        var starters = used.Length != 0 ? used : [PlainBrandCover];
        var ifNew = new List<WarrantyCover>();
        // Passing used and started as true keeps only EveryDevice and UsedDevices covers.
        ifNew.AddRange(productCovers.Where(cover => GivenAtSale(cover, used: true, started: true)));
        var ifUsed = new List<WarrantyCover>();
        // Passing used and started as false keeps EveryDevice and NewDevices covers. Of these, only the
        // FromDate ones are kept, because their clocks can already be running.
        ifUsed.AddRange(productCovers.Where(cover => GivenAtSale(cover, used: false, started: false)
            && cover.StartRule == WarrantyStartRule.FromDate));

        return new DeviceWarrantyAsk(starters, ifNew, ifUsed);
    }

    /// <summary>The product's covers the sale would give the device in its condition.
    /// Devices without serials get every cover.</summary>
    public static IReadOnlyList<WarrantyCover> GivenAtSaleTo(IReadOnlyList<WarrantyCover> productCovers,
        bool serialTracked, DeviceCondition? condition)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        var used = IsUsed(condition);
        var started = WarrantyAlreadyStarted(condition);
        var list = new List<WarrantyCover>();
        // Same condition branches as Resolve, but this returns the product's covers rather than
        // dated copies.
        list.AddRange(productCovers.Where(cover => !serialTracked || GivenAtSale(cover, used, started)));
        return list;
    }

    /// <summary>The product's own cover the stub was asked about, by its stored name - or
    /// the plain brand's, which stood in for a product that had none. Null when nothing
    /// answers the name.</summary>
    public static WarrantyCover? CoverFor(IReadOnlyList<WarrantyCover> productCovers, string name)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        if (IsBrandKey(name))
            return PlainBrandCover;
        // Only NewDevices covers can be carried. Both sides are trimmed and compared ordinally, so case
        // differences don't match.
        return productCovers.FirstOrDefault(candidate =>
            candidate.For == WarrantyCoverFor.NewDevices && string.Equals(candidate.Name.Trim(), name?.Trim(), StringComparison.Ordinal));
    }

    /// <summary>The furthest a cover can reach when its clock starts today.</summary>
    public static DateOnly MaxEnd(WarrantyCover cover, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(cover);
        // Forcing FromSale makes today the clock's start whatever the cover's own rule is, giving
        // the same ceiling for every cover. For the plain brand cover that is ten years from
        // today. The non-null assertion relies on a FromSale cover always yielding an end.
        return WarrantyCalculation.EndOf(cover with
        {
            StartRule = WarrantyStartRule.FromSale
        }, today)!.Value;
    }

    /// <summary>Judges the carried-warranty ends an amendment would put back: the first
    /// end that differs from <paramref name="before"/> is checked - the device's warranty
    /// must already have started, the name must be a cover it may carry, and the end must
    /// be neither before today nor past the cover's furthest reach.
    /// <paramref name="coverName"/> names the cover a problem is about, null when there
    /// is none.</summary>
    public static DeviceWarrantyProblem CheckCarried(IReadOnlyList<WarrantyCover> productCovers,
        DeviceCondition? condition, IReadOnlyDictionary<string, DateOnly> ends, IReadOnlyDictionary<string, DateOnly>? before,
        DateOnly today, out string? coverName)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        ArgumentNullException.ThrowIfNull(ends);
        coverName = null;
        // Ordinal key order makes the reported problem the same on every call when several ends
        // changed.
        foreach (var (name, end) in ends.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // Unchanged ends pass untouched, even if they have since fallen behind today. With no
            // before map, every end is judged.
            if (before is not null && before.TryGetValue(name, out var previous) && previous == end)
                continue;
            // The name is set before the checks so each early return reports it. It is cleared
            // again when all ends pass.
            coverName = name;
            if (!WarrantyAlreadyStarted(condition))
                return DeviceWarrantyProblem.NotUsed;
            var cover = CoverFor(productCovers, name);
            if (cover is null)
                return DeviceWarrantyProblem.NotANewDeviceCover;
            // The past-end check comes before the ceiling check, so an end that is both too early
            // and too late can't occur.
            if (end < today)
                return DeviceWarrantyProblem.AlreadyEnded;
            if (end > MaxEnd(cover, today))
                return DeviceWarrantyProblem.BeyondLength;
        }
        coverName = null;
        return DeviceWarrantyProblem.None;
    }

    /// <summary>Judges the clock start dates an amendment would set on the device's covers:
    /// a device whose warranty already started passes; otherwise none of them may begin in
    /// the future. <paramref name="coverName"/> names the cover a problem is about, null
    /// when there isn't one.</summary>
    public static DeviceWarrantyProblem CheckStarted(DeviceCondition? condition,
        IReadOnlyDictionary<string, DateOnly> starts, DateOnly today, out string? coverName)
    {
        ArgumentNullException.ThrowIfNull(starts);
        coverName = null;
        // A device whose clocks already started may carry any start date, including one in the
        // future.
        if (WarrantyAlreadyStarted(condition))
            return DeviceWarrantyProblem.None;
        foreach (var (name, start) in starts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (start > today)
            {
                coverName = name;
                return DeviceWarrantyProblem.StartInFuture;
            }
        }
        return DeviceWarrantyProblem.None;
    }

    /// <summary>The last sale's cover ends still running today, for the brand warranty and
    /// each cover the product still carries under the same name.</summary>
    /// <param name="lastSale">The previous sale's snapshot row.</param>
    /// <param name="productCovers">The product's configured covers.</param>
    /// <param name="today">The current date.</param>
    /// <returns>The pre-fill dictionary: covered name → end date.</returns>
    public static IReadOnlyDictionary<string, DateOnly> PrefillFromLastSale(SoldWarranty lastSale, IReadOnlyList<WarrantyCover> productCovers, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(lastSale);
        ArgumentNullException.ThrowIfNull(productCovers);
        var result = new SortedDictionary<string, DateOnly>(StringComparer.Ordinal);
        foreach (var copy in lastSale.Covers)
        {
            // An end equal to today still prefills. Covers without an end are skipped.
            if (copy.EndsOn is not { } ends || ends < today)
                continue;
            // The product's name is trimmed but the stored copy's name isn't, so a copy saved with
            // spaces won't prefill.
            if (IsBrandKey(copy.Name) || productCovers.Any(cover =>
                    cover.For == WarrantyCoverFor.NewDevices && string.Equals(cover.Name.Trim(), copy.Name, StringComparison.Ordinal)))
                result[copy.Name] = ends;
        }
        return result;
    }

    /// <summary>The held device's covers as the desk reads them: the covers the sale would
    /// give it and how each stands, plus the carried ones from its facts.</summary>
    public static IReadOnlyList<DeviceCoverLine> LinesForHeld(IReadOnlyList<WarrantyCover> productCovers,
        DeviceCondition? condition, DeviceFacts facts, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(productCovers);
        ArgumentNullException.ThrowIfNull(facts);
        var used = IsUsed(condition);
        var started = WarrantyAlreadyStarted(condition);
        var lines = new List<DeviceCoverLine>();

        // Unlike Resolve, an already-passed carried end is still listed, marked Ended, so the desk
        // sees it.
        if (started && facts.CoverEnds.TryGetValue(BrandWarrantyKey, out var carried))
            lines.Add(Line(CarriedBrand(carried), carried < today ? DeviceCoverState.Ended : DeviceCoverState.Carried,
                carried, isOwn: true));

        foreach (var cover in productCovers)
        {
            var name = cover.Name.Trim();
            if (GivenAtSale(cover, used, started))
            {
                // Today stands in for the sale day, since the device is held and not yet sold.
                var copy = TakeOne(cover, name, today, facts);
                // FromSale covers show no date because their clock begins only when the sale
                // happens.
                if (cover.StartRule == WarrantyStartRule.FromSale)
                    lines.Add(Line(copy, DeviceCoverState.StartsAtSale, null));
                else if (copy.EndsOn is { } ends)
                    lines.Add(Line(copy, ends < today ? DeviceCoverState.Ended : DeviceCoverState.Running, ends));
                else
                    lines.Add(Line(copy, DeviceCoverState.Pending, null));
                continue;
            }

            // Carried product covers are listed even when ended, which mirrors the brand line
            // above.
            if (started && cover.For == WarrantyCoverFor.NewDevices && facts.CoverEnds.TryGetValue(name, out var kept))
            {
                var copy = new WarrantyCopy(cover.Kind, name, cover.Length, cover.Unit, cover.StartRule,
                    StartsOn: null, Ends: kept);
                lines.Add(Line(copy, kept < today ? DeviceCoverState.Ended : DeviceCoverState.Carried, kept, isOwn: true));
            }
        }
        return lines;
    }

    /// <summary>The covers off a sale snapshot, with the device's recorded start days
    /// folded in, followed by the ended covers in the device's facts that the snapshot
    /// doesn't name.</summary>
    /// <param name="sold">The sale snapshot row.</param>
    /// <param name="facts">The device's side facts.</param>
    /// <param name="today">The current date.</param>
    /// <returns>The cover lines for the phone card.</returns>
    public static IReadOnlyList<DeviceCoverLine> LinesForSold(SoldWarranty sold, DeviceFacts facts, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(sold);
        ArgumentNullException.ThrowIfNull(facts);
        var lines = new List<DeviceCoverLine>();
        foreach (var copy in WithInstallation(sold, facts).Covers)
        {
            // Copies are read after start days are folded in, so a recorded start can give a cover
            // an end here.
            if (copy.EndsOn is not { } ends)
            {
                // No end yet: the cover's clock hasn't started.
                lines.Add(Line(copy, DeviceCoverState.Pending, null));
                continue;
            }
            if (copy.IsCarried)
                lines.Add(Line(copy, ends < today ? DeviceCoverState.Ended : DeviceCoverState.Carried, ends, isOwn: true));
            else
                lines.Add(Line(copy, ends < today ? DeviceCoverState.Ended : DeviceCoverState.Running, ends));
        }

        // Ended covers the device's facts hold that the sale snapshot doesn't name.
        foreach (var (name, ends) in facts.CoverEnds)
            if (ends < today && sold.Covers.All(copy => !string.Equals(copy.Name, name, StringComparison.Ordinal)))
                lines.Add(new DeviceCoverLine(name, 0, WarrantyUnit.Day, WarrantyStartRule.FromSale,
                    DeviceCoverState.Ended, ends, true));
        return lines;
    }

    /// <summary>The sale snapshot with the device's recorded cover start days folded in.
    /// Returns a new snapshot.</summary>
    public static SoldWarranty WithInstallation(SoldWarranty sold, DeviceFacts facts, DateOnly? soldOn = null, DateOnly? nextSoldOn = null)
    {
        ArgumentNullException.ThrowIfNull(sold);
        ArgumentNullException.ThrowIfNull(facts);
        return sold.WithInstallationDays(facts.CoverStarts, soldOn, nextSoldOn);
    }

    /// <summary>Would a sale give this cover to the device - the condition branches of
    /// <see cref="Resolve"/>.</summary>
    private static bool GivenAtSale(WarrantyCover cover, bool used, bool started) =>
        cover.For == WarrantyCoverFor.EveryDevice ||
        (cover.For == WarrantyCoverFor.UsedDevices && used) ||
        (cover.For == WarrantyCoverFor.NewDevices && !started);

    private static WarrantyCopy CarriedBrand(DateOnly ends) =>
        new(WarrantyCoverKind.Brand, BrandWarrantyKey, 0, WarrantyUnit.Day, WarrantyStartRule.FromSale,
            StartsOn: null, Ends: ends);

    private static WarrantyCopy TakeOne(WarrantyCover cover, string name, DateOnly saleDay, DeviceFacts facts) =>
        new(cover.Kind, name, cover.Length, cover.Unit, cover.StartRule,
            cover.StartRule == WarrantyStartRule.FromSale
                ? saleDay
                : facts.CoverStarts.TryGetValue(name, out var start) ? start : null,
            Ends: null);

    private static DeviceCoverLine Line(WarrantyCopy copy, DeviceCoverState state, DateOnly? date, bool isOwn = false) =>
        new(copy.Name, copy.Length, copy.Unit, copy.StartRule, state, date, isOwn);

    /// <summary>The brand cover that stands in for a product that configured none: ten
    /// years from the sale.</summary>
    public static WarrantyCover PlainBrandCover { get; } = new(WarrantyCoverKind.Brand, BrandWarrantyKey, 10,
        WarrantyUnit.Year, WarrantyStartRule.FromSale)
    {
        For = WarrantyCoverFor.NewDevices
    };
}
