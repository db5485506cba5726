using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

// Derives a business-type switch's removals from the shipped seed difference
// rather than from a hand list per type: a brand or unit in the old seed is
// dropped exactly when the new seed does not carry it. Attributes count as
// untouched when the two types' seeds are equal.
public static class BusinessTypeSeedRemoval
{
    public static SeedRemovalRequest Plan(
        BusinessType from,
        BusinessType to,
        Func<Feature, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);

        // Switching to the same type removes nothing, even if feature flags would change the
        // attribute seeds.
        if (from == to)
        {
            return SeedRemovalRequest.None;
        }

        // Brand names match case-insensitively, so "Acme" in the new seed keeps "ACME" from the
        // old one.
        var wantedBrands = new HashSet<string>(
            BusinessTypeCatalogue.BrandsFor(to), StringComparer.OrdinalIgnoreCase);
        // Unit codes match ordinally, unlike brands, so case differences count as different units.
        var wantedUnits = UnitCodesOf(to);

        var removableTemplates = new List<Guid>();
        // The weight pair goes with a switch away from a weighed-label type only.

        if (BusinessTypes.SeedsWeighedLabels(from) && !BusinessTypes.SeedsWeighedLabels(to))
        {
            // Both the weight template and the price template at index 0 are offered together.
            removableTemplates.AddRange(
            [
                TalroVia.Application.Catalog.ScaleBarcodeTemplates.Weight.Uid,
                TalroVia.Application.Catalog.ScaleBarcodeTemplates.PriceAt(0).Uid,
            ]);
        }

        // Categories are not diffed against the target: every category the previous type seeded is
        // offered, even ones the new type also seeds.
        return new SeedRemovalRequest(
            Categories: [.. BusinessTypeCatalogue.CategoriesFor(from)],

            Brands: BusinessTypeCatalogue.BrandsFor(from)
                .Where(name => !wantedBrands.Contains(name)).ToArray(),

            Units: UnitCodesOf(from)
                .Where(code => !wantedUnits.Contains(code)).ToArray(),

            ScaleTemplateUids: removableTemplates,
            LabelDesignPresetCodes: [],
            Attributes: DifferingAttributes(from, to, has));
    }

    // Every unit code a business type's shipped units name: the units
    // themselves plus the base a derived unit refers to.
    private static HashSet<string> UnitCodesOf(BusinessType type)
    {
        var codes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var unit in BusinessTypeUnits.For(type))
        {
            codes.Add(unit.Code);

            // A derived unit's base is counted too, so a base the new type reaches only through a
            // derived unit is not offered for removal.
            if (!unit.IsBase)
            {
                codes.Add(unit.BaseCode);
            }
        }

        return codes;
    }

    // An attribute of the previous type's seed leaves when the target's seed
    // at the same position is missing or differs in code, name or values.
    private static List<string> DifferingAttributes(
        BusinessType from, BusinessType to, Func<Feature, bool> has)
    {
        var source = VocabularySeeds.For(from, has);
        var target = VocabularySeeds.For(to, has);

        var removable = new List<string>();

        // Seeds are compared by position, not by code: reordering the same attributes marks every
        // shifted one removable. Extra target seeds beyond the source's count are ignored.
        for (var i = 0; i < source.Count; i++)
        {
            if (i >= target.Count || !SameSeed(source[i], target[i]))
            {
                removable.Add(source[i].Code);
            }
        }

        return removable;
    }

    private static bool SameSeed(VocabularySeed left, VocabularySeed right)
    {
        if (!string.Equals(left.Code, right.Code, StringComparison.Ordinal)
            || !string.Equals(left.Name, right.Name, StringComparison.Ordinal))
        {
            return false;
        }

        // A null value list compares equal to an empty one.
        var lv = left.Values ?? [];
        var rv = right.Values ?? [];

        // Value order matters as well; the same values in another order count as a difference.
        return lv.Count == rv.Count
            && lv.Zip(rv).All(pair =>
                string.Equals(pair.First.Code, pair.Second.Code, StringComparison.Ordinal)
                && string.Equals(pair.First.Name, pair.Second.Name, StringComparison.Ordinal)
                && string.Equals(pair.First.SeededLabelCode, pair.Second.SeededLabelCode, StringComparison.Ordinal));
    }
}
