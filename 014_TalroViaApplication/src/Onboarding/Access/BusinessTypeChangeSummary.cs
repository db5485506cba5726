/*
 * Compares two business type presets and reports what switching from the first to the second would
 * change. The report covers pages newly hidden or shown again, counter settings the target sets
 * differently, options, categories, brands and units the target seeds that the current type lacks,
 * and shifts in how new products and label designs behave. The two-argument overload uses
 * EditionFeatures.Has. The three-argument one takes the feature check as a parameter and passes it
 * to preset lines, vocabulary seeds and the label designer check, so both sides are judged under
 * the same edition.
 */
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What a business type change means for a business that already has data in it — the words the
/// confirmation on the choice page and its review screen both present.
/// </summary>
public sealed record BusinessTypeChangeSummary(
    IReadOnlyList<string> PagesTuckedAway,
    IReadOnlyList<string> PagesBroughtBack,
    IReadOnlyList<PresetLine> CounterRules,
    bool CounterRulesGoBack,
    IReadOnlyList<string> OptionsAdded,
    IReadOnlyList<string> CategoriesAdded,
    IReadOnlyList<string> BrandsAdded,
    IReadOnlyList<string> UnitsAdded,
    IReadOnlyList<BusinessTypeDifference> Differences)
{
    public static BusinessTypeChangeSummary Between(Settings.BusinessType from, Settings.BusinessType to)
        => Between(from, to, EditionFeatures.Has);

    public static BusinessTypeChangeSummary Between(
        Settings.BusinessType from,
        Settings.BusinessType to,
        System.Func<Feature, bool> has)
    {
        // The check is called for every preset and seed lookup below, so a null one is rejected
        // before any work starts.
        ArgumentNullException.ThrowIfNull(has);

        var hiddenFrom = BusinessTypePages.HiddenBy(from);
        var hiddenTo = BusinessTypePages.HiddenBy(to);

        // The current preset's counter settings are keyed by subject. If a preset listed the same
        // setting subject twice, ToDictionary would throw.
        var before = BusinessTypePresetLines.ForPreset(from, has)
            .Where(IsCounterRule)
            .ToDictionary(line => line.Subject, line => line.Value, StringComparer.Ordinal);
        var after = BusinessTypePresetLines.ForPreset(to, has).Where(IsCounterRule).ToList();

        // A target line is kept when the current preset lacks that setting or gives it a different
        // value, compared ordinally. For example, ReturnsWindowDays "30" becoming "14" yields a
        // line with "14". An identical value drops the line.
        var counterRules = after
            .Where(line => !before.TryGetValue(line.Subject, out var was) || !string.Equals(was, line.Value, StringComparison.Ordinal))
            .ToList();
        // True when at least one setting the current preset sets has no line at all in the target.
        // It is false when the current preset sets no counter settings.
        var counterRulesGoBack = before.Keys.Any(subject => after.All(line => !string.Equals(line.Subject, subject, StringComparison.Ordinal)));

        return new BusinessTypeChangeSummary(
            PagesTuckedAway: [.. hiddenTo.Where(code => !hiddenFrom.Contains(code, StringComparer.Ordinal))],
            PagesBroughtBack: [.. hiddenFrom.Where(code => !hiddenTo.Contains(code, StringComparer.Ordinal))],
            CounterRules: counterRules,
            CounterRulesGoBack: counterRulesGoBack,
            OptionsAdded: Missing(VocabularySeeds.For(to, has).Select(seed => seed.Name), VocabularySeeds.For(from, has).Select(seed => seed.Name)),
            CategoriesAdded: Missing(BusinessTypeCatalogue.CategoriesFor(to), BusinessTypeCatalogue.CategoriesFor(from)),
            BrandsAdded: Missing(BusinessTypeCatalogue.BrandsFor(to), BusinessTypeCatalogue.BrandsFor(from)),
            UnitsAdded: Missing(BusinessTypeUnits.For(to).Select(unit => unit.Code), BusinessTypeUnits.For(from).Select(unit => unit.Code)),
            Differences: DifferencesBetween(from, to, has));
    }

    /// <remarks>The hidden pages setting is <em>not</em> here — <see cref="BusinessTypePages"/> covers it.</remarks>
    private static bool IsCounterRule(PresetLine line)
        => line.Kind == PresetLineKind.Setting && !string.Equals(line.Subject, SettingsCatalog.NavigationHiddenPages.Id, StringComparison.Ordinal);

    /// <summary>
    /// Keeps the wanted order and any repeats in it, and matches names case-insensitively. For
    /// example, wanted ["Tablets"] and already ["TABLETS"] give an empty list.
    /// </summary>
    private static List<string> Missing(IEnumerable<string> wanted, IEnumerable<string> already)
    {
        var have = new HashSet<string>(already, StringComparer.OrdinalIgnoreCase);
        return wanted.Where(name => !have.Contains(name)).ToList();
    }

    private static List<BusinessTypeDifference> DifferencesBetween(Settings.BusinessType from, Settings.BusinessType to, System.Func<Feature, bool> has)
    {
        var changes = new List<BusinessTypeDifference>();
        // Each trait adds an entry only when the two types disagree on it, and the chosen kind
        // names the direction of the change.
        if (BusinessTypes.StartsNewProductsAsMedicine(to) != BusinessTypes.StartsNewProductsAsMedicine(from))
        {
            changes.Add(new BusinessTypeDifference(BusinessTypes.StartsNewProductsAsMedicine(to) ? BusinessTypeDifferenceKind.MedicineFieldsShown : BusinessTypeDifferenceKind.MedicineFieldsHidden));
        }

        if (BusinessTypes.TracksExpiryByDefault(to) != BusinessTypes.TracksExpiryByDefault(from))
        {
            changes.Add(new BusinessTypeDifference(BusinessTypes.TracksExpiryByDefault(to) ? BusinessTypeDifferenceKind.NewProductsTrackExpiry : BusinessTypeDifferenceKind.NewProductsStopTrackingExpiry));
        }

        if (BusinessTypes.TracksSerialsByDefault(to) != BusinessTypes.TracksSerialsByDefault(from))
        {
            changes.Add(new BusinessTypeDifference(BusinessTypes.TracksSerialsByDefault(to) ? BusinessTypeDifferenceKind.NewProductsTrackSerials : BusinessTypeDifferenceKind.NewProductsStopTrackingSerials));
        }

        // Label designs are considered only when the edition has the label designer. One entry
        // covers any of the four seeding traits that the target turns on. Traits the target turns
        // off add nothing.
        if (has(Feature.LabelDesigner))
        {
            var arrivesWithDesigns = (BusinessTypes.SeedsSizeLabels(to) && !BusinessTypes.SeedsSizeLabels(from))
                || (BusinessTypes.SellsDevices(to) && !BusinessTypes.SellsDevices(from))
                || (BusinessTypes.SeedsWeighedLabels(to) && !BusinessTypes.SeedsWeighedLabels(from))
                || (BusinessTypes.SeedsBatchLabels(to) && !BusinessTypes.SeedsBatchLabels(from));
            if (arrivesWithDesigns)
            {
                changes.Add(new BusinessTypeDifference(BusinessTypeDifferenceKind.LabelDesignsAdded));
            }
        }

        // Entries come in a fixed order: medicine, expiry, serials, label designs. The list is
        // empty when the types agree on all of them.
        return changes;
    }
}
