using System.Globalization;
using TalroVia.Application.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Purchases;

/// <summary>The purchase pack rules, in one place.
/// <para>
/// A receipt row may be counted in one of the product's packs. Here those packs are listed, the count is
/// converted to the product's base unit, and the row is described back in words.
/// </para>
/// <para>
/// The displayed cost per unit is derived with <seealso cref="WrittenLineTotals.DerivedUnitCost"/>. When
/// that precise figure times the quantity does not give back what was paid, the note says so.
/// </para>
/// <para>
/// No Avalonia in this file, so the logic is testable on its own; the wording is localised at the
/// point the view asks for it.
/// </para>
/// </summary>
public static class PackEntry
{
    /// <summary>
    /// The pack choices rung by one product's pack structure: its own unit first, then its pack levels
    /// from the smallest to the largest, each worked out from the product's root unit.
    /// </summary>
    /// <remarks>
    /// A level is listed only when its factor can be expressed in the product's root unit. The own unit is
    /// always first. <paramref name="kept"/> is the receipt's current pack; when it is no longer listed it
    /// is added at the end, named as recorded and marked as withdrawn, so a re-opened receipt keeps it.
    /// </remarks>
    public static IReadOnlyList<PackChoice> ChoicesOf(Unit baseUnit, Unit productUnit, ReceiptPackSet packs,
        WrittenPack kept = default)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        // A product with no unit of its own is worked in its base unit, so every pack factor is
        // taken from that.
        Unit root = productUnit ?? baseUnit;
        // The own choice counts in that root unit too (a kilogram, a dozen), so what is typed beside
        // its name is read in it and only turned into base units when the row is posted.
        var ownNames = root.FactorToBase > 1 ? packs?.ProductNames : packs?.BaseNames;
        List<PackChoice> choices =
        [
            new(null, ownNames?.Abbreviation ?? root.Code,
                ownNames?.Name ?? root.Code, 1, OwnFactor(root), root,
                null, false, false)
        ];

        // Smallest factor first, so the list reads from the own unit outward whatever order the
        // set holds its levels in.
        foreach (var level in (packs?.Levels ?? []).OrderBy(each => each.Level.Factor))
        {
            // A level whose factor has no whole root figure is left out rather than listed with a
            // wrong count.
            if (PackLevel.TryGetRootFactor(level.Level.Factor, root, out var inRoot))
                choices.Add(new PackChoice(level.Level.UnitCode, level.Abbreviation, level.Name,
                    level.Level.Factor, inRoot, level.Level.AsUnit(root), level.Level.Cost,
                    level.Level.IsDefaultBuy, false));
        }

        // Only a recorded pack that matches no listed choice by both code and factor is added; a
        // match means the pack still exists.
        if (kept.IsPack && FindChoice(choices, kept.UnitCode, kept.Factor) is null)
        {
            // The pack may have left the structure but its name can still be found; failing that,
            // its code stands in for both names.
            var names = packs?.LevelNames?.Invoke(kept.UnitCode);
            // A root factor below one is read as one, so the division below never uses zero or a
            // negative divisor.
            long oldRoot = root.FactorToBase < 1 ? 1 : root.FactorToBase;
            // The count per own unit is the recorded factor over the root factor when it divides
            // exactly, else the raw factor. With a root of 6 and a recorded factor of 24 the pack
            // shows as 4; with 25 it shows as 25.
            choices.Add(new PackChoice(
                kept.UnitCode,
                names?.Abbreviation ?? kept.UnitCode,
                names?.Name ?? kept.UnitCode,
                oldRoot > 0 && kept.Factor % oldRoot is 0 ? kept.Factor / oldRoot : kept.Factor,
                kept.Factor,
                Unit.CreateDerived(kept.UnitCode, 0, baseUnit.BaseUnit, kept.Factor),
                null,
                false,
                true));
        }

        return choices;
    }

    /// <summary>
    /// The choice a recorded pack names: its unit code and the factor it recorded, or the own unit when
    /// no unit code is recorded.
    /// </summary>
    /// <remarks>
    /// A blank unit code always matches the own unit, so a receipt written before packs existed is read
    /// back in the own unit however the product's pack structure has since changed.
    /// </remarks>
    public static PackChoice FindChoice(IReadOnlyList<PackChoice> choices, string unitCode, long rootFactor)
    {
        // The factor must match as well as the code, so a pack whose factor has changed since the
        // receipt was written is not taken for the current one.
        return string.IsNullOrWhiteSpace(unitCode)
            ? choices.FirstOrDefault(choice => choice.IsOwn)
            : choices.FirstOrDefault(choice =>
                !choice.IsOwn && string.Equals(choice.UnitCode, unitCode, StringComparison.Ordinal)
                && choice.RootFactor == rootFactor);
    }

    /// <summary>
    /// The choice a fresh row starts on: the product's default pack, else its first.
    /// </summary>
    /// <remarks>
    /// The first choice is always the own unit, so a product without a default buying pack starts there.
    /// </remarks>
    public static PackChoice StartingChoice(IReadOnlyList<PackChoice> choices)
    {
        // Throws on an empty list; ChoicesOf always returns at least the own unit.
        return choices.FirstOrDefault(choice => choice.IsDefaultBuy) ?? choices[0];
    }

    /// <summary>
    /// A count of the choice's pack, converted to the product's base unit — the unit a receipt posts in.
    /// </summary>
    /// <remarks>
    /// Null when it does not fit, so the caller can say so rather than throwing the screen away. An own
    /// unit counted in the base unit posts exactly as counted.
    /// </remarks>
    public static Quantity? ToBase(Quantity count, PackChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Only overflow is caught; any other failure from the conversion still reaches the caller.
        try { return count.ToBase(); }
        catch (OverflowException) { return null; }
    }

    /// <summary>A quantity restated in the choice's entry unit, for writing into its box: 50,000 g is 50 kg.</summary>
    public static Quantity InEntryUnit(Quantity quantity, PackChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        return quantity.IsSpecified && choice.RootFactor > 1 && !quantity.Unit.Equals(choice.EntryUnit)
            ? Quantity.FromScaledUnits(quantity.ToBase().ScaledUnits / choice.RootFactor, choice.EntryUnit)
            : quantity;
    }

    /// <summary>A base quantity restated in the product's own unit: 40,000 g is 40 kg.</summary>
    public static Quantity InOwnUnit(Quantity baseQuantity, Unit ownUnit)
        => Quantity.FromScaledUnits(baseQuantity.ToBase().ScaledUnits / ownUnit.FactorToBase, ownUnit);

    /// <summary>A base total restated in the one own unit every line is counted in (40 kilogram); as it was when
    /// a line is in a pack (null) or in another unit.</summary>
    public static Quantity InOwnUnit(Quantity baseTotal, IEnumerable<Unit?> ownUnits)
        => ownUnits.Distinct().ToList() is [{ FactorToBase: > 1 } own] ? InOwnUnit(baseTotal, own) : baseTotal;

    /// <summary>The derived unit cost of a whole row, exact and rounded once.</summary>
    public static Money DerivedCost(Money total, Quantity baseQuantity)
    {
        return WrittenLineTotals.DerivedUnitCost(total, baseQuantity);
    }

    /// <summary>
    /// How many base units one of the product's own unit stands for.
    /// </summary>
    /// <remarks>One when there is no own unit or the product's unit is its base unit.</remarks>
    public static long OwnFactor(Unit ownUnit)
    {
        // A factor of one or less, or no unit at all, counts as one base unit per own unit.
        return ownUnit is { FactorToBase: > 1 } unit ? unit.FactorToBase : 1;
    }

    /// <summary>
    /// What one of the product's own unit costs, worked out from the row total and its base quantity.
    /// </summary>
    /// <remarks>
    /// The total times the own factor, divided by the base quantity. Null when there is no base quantity,
    /// the factor is below one, or the figure overflows.
    /// </remarks>
    public static Money? CostPerOwnUnit(Money lineTotal, Quantity baseQuantity, long ownFactor)
    {
        // An unspecified quantity is read as zero base units, so it leads to null below.
        decimal baseUnits = baseQuantity.IsSpecified ? baseQuantity.ToBase().ToDecimal() : 0m;
        if (baseUnits <= 0 || ownFactor < 1) return null;

        try
        {
            // The total is multiplied before dividing, so only one figure is rounded with the
            // other still whole. A total of 12.00 for 24 base units with an own factor of 6 gives
            // 72.00 / 24 = 3.00.
            return lineTotal.Multiply(ownFactor, RoundingMode.HalfUp).Divide(baseUnits, RoundingMode.HalfUp);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// What one of <paramref name="choice"/> costs by default, from the first source that knows: the
    /// order's cost for that very pack, the order's cost per base unit, the supplier's agreed cost, the
    /// last cost paid per base unit, the pack level's own cost, and last the product's recorded cost
    /// per own unit. Null when none of them is known.
    /// </summary>
    public static Money? DefaultCost(
        PackChoice choice,
        Money? packCost,
        Money? orderCostPerBase,
        Money? lastCostPerBase,
        Money? productCost,
        long ownFactor,
        AgreedCost? agreed)
    {
        ArgumentNullException.ThrowIfNull(choice);
        long factor = choice.RootFactor < 1 ? 1 : choice.RootFactor;
        if (packCost is { } pack) return pack;
        if (orderCostPerBase is { } ordered) return Gathered(ordered, factor);
        if (agreed is not null) return agreed.CostFor(factor);
        if (lastCostPerBase is { } last) return Gathered(last, factor);
        if (!choice.IsOwn && choice.LevelCost is { } level) return level;
        // The own unit's cost is the product's recorded one as it stands, not spread and gathered again.
        if (factor == ownFactor) return productCost;
        return PerBase(productCost, ownFactor) is { } perBase ? Gathered(perBase, factor) : null;
    }

    /// <summary>A cost per base unit gathered up to one of <paramref name="factor"/> base units, at the currency's
    /// places so the box can take it back: 25.8333 a piece is 310.00 a dozen, not 309.9996.</summary>
    public static Money Gathered(Money perBase, long factor)
        => factor > 1 ? perBase.Multiply(factor).RoundLineTotal(RoundingMode.HalfUp) ?? perBase.Multiply(factor) : perBase;

    /// <summary>A unit cost restated per base unit, for showing beside the pack's own figure.</summary>
    public static Money? PerBase(Money? costPerOwnUnit, long ownFactor)
    {
        // With a factor of one or less the cost is already per base unit and is handed back as it
        // is.
        return costPerOwnUnit is { } cost && ownFactor > 1
            ? cost.Divide(ownFactor, RoundingMode.HalfUp)
            : costPerOwnUnit;
    }

    /// <summary>
    /// The base quantity in words, in the product's own unit where there is one.
    /// </summary>
    /// <remarks>
    /// The own unit is used only when the quantity divides into it exactly; otherwise the quantity is
    /// stated in the base unit.
    /// </remarks>
    public static string BaseText(IValueFormatter formatter, Quantity baseQuantity, Unit ownUnit,
        PackUnitNames? ownNames, PackUnitNames? baseNames)
    {
        ArgumentNullException.ThrowIfNull(formatter);

        // Only whole own units are shown in the own unit. With a factor of 6, 24 base units read
        // as 4 own units, but 25 stay as 25 base units.
        if (ownUnit is { FactorToBase: > 1 } own && baseQuantity.ScaledUnits % own.FactorToBase is 0)
        {
            var inOwn = Quantity.FromScaledUnits(baseQuantity.ScaledUnits / own.FactorToBase, own);
            return formatter.QuantityPlain(inOwn) + " " + (ownNames?.Name ?? own.Code);
        }

        return formatter.QuantityPlain(baseQuantity) + " " + (baseNames?.Name ?? baseQuantity.Unit.Code);
    }

    /// <summary>
    /// The pack ladder in one line: the first choice's name, then each listed pack with its count.
    /// Empty when there is no pack beyond the first.
    /// </summary>
    public static string DetailOf(ILocaliser localiser, IValueFormatter formatter, IReadOnlyList<PackChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(choices);

        // The first choice is named even when it is the own unit, so the line starts from the
        // smallest unit.
        List<string> parts = [choices[0].Name];
        // Withdrawn packs are left out; they exist only so an old receipt can be read back.
        foreach (var each in choices.Where(each => !each.IsOwn && !each.IsWithdrawn))
        {
            parts.Add(localiser.Text(PurchasePackStringKeys.DetailLevel, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = each.Name,
                ["count"] = formatter.Count(each.Factor),
            }));
        }

        // Only the first name is no ladder, so nothing is shown at all.
        return parts.Count > 1 ? string.Join(" · ", parts) : string.Empty;
    }

    /// <summary>
    /// The short account of a counted pack: how many there are, what each stands as, what those count
    /// for, and, when a total is known, what each base unit cost.
    /// </summary>
    /// <remarks>
    /// The cost is the derived one; when it times the quantity does not give back the total paid, the
    /// note uses the wording that says so.
    /// </remarks>
    public static string Note(ILocaliser localiser, IValueFormatter formatter, PackChoice choice, decimal count,
        Quantity baseQuantity, Money? total, Unit ownUnit, ReceiptPackSet packs)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(choice);

        var productNames = packs?.ProductNames;
        // When the product has its own unit, the pack size is named in it; otherwise it is a bare
        // count.
        string each = ownUnit is { FactorToBase: > 1 }
            ? formatter.Count(choice.Factor) + " " + (productNames?.Name ?? ownUnit.Code)
            : formatter.Count(choice.Factor);

        var note = localiser.Text(PurchasePackStringKeys.Note, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Number(count, 0),
            ["pack"] = choice.Name,
            ["each"] = each,
            ["total"] = BaseText(formatter, baseQuantity, ownUnit, productNames, packs?.BaseNames),
        });

        // No cost part is added without a total or a positive base quantity, since there is
        // nothing to divide by.
        if (total is not { } paid || baseQuantity.ScaledUnits <= 0) return note;

        // The derived cost is shown precisely; a figure beyond two places is not dressed as a plain amount.
        var cost = DerivedCost(paid, baseQuantity);
        // Checks whether the rounded cost times the quantity gives back exactly what was paid; a
        // mismatch chooses the wording that says the total stands as paid.
        bool adds = cost.Multiply(baseQuantity.ToDecimal(), RoundingMode.HalfUp) == paid;
        // A cost with figures beyond two places is shown at four places, so a cost like 0.0833 is
        // not shown as 0.08.
        string costText = decimal.Round(cost.ToDecimal(), 2) == cost.ToDecimal()
            ? formatter.Amount(cost)
            : Precise(formatter, cost);
        // Named in the base unit the base quantity is in.
        var baseNames = packs?.BaseNames;
        string baseName = baseNames?.Name ?? baseQuantity.Unit.Code;

        return localiser.Text(
            adds ? PurchasePackStringKeys.NoteCost : PurchasePackStringKeys.NoteCostHeld,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["note"] = note,
                ["cost"] = costText,
                ["unit"] = baseName,
                ["total"] = formatter.AmountPlain(paid),
            });
    }

    /// <summary>
    /// A cost that is not on the common two decimal places, with the currency decoration of the
    /// formatter's profile and four decimal places.
    /// </summary>
    private static string Precise(IValueFormatter formatter, Money amount)
    {
        var decoration = formatter.Profile.Decoration;
        string number = formatter.Number(amount.ToDecimal(), 4);
        // With no currency symbol the bare number is returned, with no stray space.
        if (decoration.Affix.Length is 0) return number;

        string space = decoration.Space ? " " : string.Empty;
        return decoration.Before ? string.Concat(decoration.Affix, space, number)
            : string.Concat(number, space, decoration.Affix);
    }

    /// <summary>What an edit screen sees while a receipt stands posted: the pack beside what it meant.</summary>
    /// <remarks>A row with no pack reads in the product's own unit (40 kilogram) when it carries one; falls back
    /// to the plain base quantity when the row has no pack or the pack has no name.</remarks>
    public static string Written(ILocaliser localiser, IValueFormatter formatter, WrittenPack pack,
        Quantity baseQuantity, PackUnitNameSource? names)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        if (!pack.IsPack && pack.OwnUnit is { FactorToBase: > 1 } ownUnit)
            return formatter.Quantity(InOwnUnit(baseQuantity, ownUnit));
        // Without a pack or a name for its unit, only the base quantity can be stated.
        if (!pack.IsPack || names?.Invoke(pack.UnitCode) is not { } packNames)
            return formatter.Quantity(baseQuantity);

        // OwnUnit may be null, but BaseText accepts a null unit and then states the quantity in
        // the base unit.
        PackUnitNames? ownNames = pack.OwnUnit is { } own ? names(own.Code) : null;
        var productNames = names(baseQuantity.Unit.Code);
        return localiser.Text(PurchasePackStringKeys.Written, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Number(pack.Count!.Value, 0),
            ["pack"] = packNames.Name,
            ["total"] = BaseText(formatter, baseQuantity, pack.OwnUnit!, ownNames, productNames),
        });
    }

    /// <summary>
    /// What each pack cost on a posted receipt: the row total over the pack count, followed by the pack's
    /// cost unit; a row with no pack, counted in the product's own unit, by what one of that cost (275.00 Cost per
    /// kilogram). Null when the row has no pack, no positive count, or no name for the pack.
    /// </summary>
    public static string? CostEachWritten(ILocaliser localiser, IValueFormatter formatter, WrittenPack pack,
        Money lineTotal, PackUnitNameSource? names, Quantity baseQuantity = default)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        if (!pack.IsPack && pack.OwnUnit is { FactorToBase: > 1 } own
            && CostPerOwnUnit(lineTotal, baseQuantity, own.FactorToBase) is { } each)
            return formatter.AmountPlain(each) + " " + CostUnit(localiser, names?.Invoke(own.Code)?.Name ?? own.Code);
        // A zero or negative count returns null here, before the division below runs.
        if (!pack.IsPack || pack.Count is not { } count || count <= 0) return null;
        string? unit = CostUnitWritten(localiser, pack, names);
        // The row total over the pack count, rounded half up. A total of 30.00 for 4 packs gives
        // 7.50.
        return unit is null ? null : formatter.AmountPlain(lineTotal.Divide(count, RoundingMode.HalfUp)) + " " + unit;
    }

    /// <summary>
    /// The cost unit of a posted row's pack, in that pack's name. Null when the row has no pack or the
    /// pack has no name.
    /// </summary>
    public static string? CostUnitWritten(ILocaliser localiser, WrittenPack pack, PackUnitNameSource? names)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        return pack.IsPack && names?.Invoke(pack.UnitCode) is { } packNames
            ? localiser.Text(PurchasePackStringKeys.CostUnit,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["unit"] = packNames.Name.ToLower(CultureInfo.CurrentCulture),
            })
            : null;
    }

    /// <summary>
    /// The cost unit of the row's chosen pack.
    /// </summary>
    public static string CostUnit(ILocaliser localiser, PackChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        return CostUnit(localiser, choice.Name);
    }

    /// <summary>The cost the pack's unit reads in, in that unit's own name, lower-cased to sit after a figure.</summary>
    public static string CostUnit(ILocaliser localiser, string unitName)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(unitName);

        return localiser.Text(PurchasePackStringKeys.CostUnit, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["unit"] = unitName.ToLower(CultureInfo.CurrentCulture),
        });
    }
}
