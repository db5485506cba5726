using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The wording shown to the cashier after a business-type preset is
/// applied, kept where a test reaches it: the counts, the names and the
/// choice between a short and a long sentence are logic.
///
/// Up to three names are shown in full; more become a count with the
/// first three names.
/// </summary>
public static class PresetText
{
    /// <summary>The most names shown in full; more becomes a count.</summary>
    private const int NamedInFull = 3;

    /// <summary>The sentence for an applied preset: partly applied, applied,
    /// the settings left alone, or nothing to change.</summary>
    public static string Describe(ILocaliser localiser, PresetOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // An incomplete apply is reported first, even when some settings were written.
        if (!outcome.Complete)
        {
            return localiser.Text(SettingsStringKeys.BusinessTypePartlyApplied, Count(outcome.Written));
        }

        if (outcome.Written > 0)
        {
            return localiser.Text(SettingsStringKeys.BusinessTypeApplied, Count(outcome.Written));
        }

        // Nothing written and the apply complete: either some settings were kept as the cashier
        // had them, or there was nothing to change.
        IReadOnlyList<string> ids = outcome.LeftAloneIds;
        return ids.Count > 0
            ? localiser.Text(SettingsStringKeys.BusinessTypeLeftAlone, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["settings"] = Names(localiser, ids),
            })
            : localiser.Text(SettingsStringKeys.BusinessTypeNothingToChange);
    }
    /// <summary>What was added to a vocabulary as a consequence of the
    /// business type, as words to add to the preset sentence; empty when
    /// nothing was. The list separator is a translated string rather than
    /// punctuation in code.</summary>
    public static string DescribeVocabulary(ILocaliser localiser, VocabularyOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        if (outcome.Seeded.Count == 0)
        {
            return string.Empty;
        }

        string separator = localiser.Text(SettingsStringKeys.BusinessTypeListSeparator);
        // With five names seeded, the long form gets count "5" and only the first three names.
        return outcome.Seeded.Count <= NamedInFull
            ? localiser.Text(SettingsStringKeys.BusinessTypeVocabularyAdded, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["names"] = string.Join(separator, outcome.Seeded),
            })
            : localiser.Text(SettingsStringKeys.BusinessTypeVocabularyAddedMany, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = outcome.Seeded.Count.ToString(CultureInfo.InvariantCulture),
                ["names"] = string.Join(separator, outcome.Seeded.Take(NamedInFull)),
            });
    }

    /// <summary>What was filled into the category and brand lists; empty
    /// when nothing was.</summary>
    public static string DescribeCatalogue(ILocaliser localiser, CatalogueOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        int categories = outcome.CategoriesAdded.Count;
        int brands = outcome.BrandsAdded.Count;
        if (categories == 0 && brands == 0)
        {
            return string.Empty;
        }

        // Counts use the invariant culture so digits are not localised through the number format.
        string count = categories.ToString(CultureInfo.InvariantCulture);

        string amount = brands.ToString(CultureInfo.InvariantCulture);
        // Both lists filled picks the combined sentence; otherwise only the one that had additions
        // is named.
        if (categories > 0 && brands > 0)
        {
            return localiser.Text(SettingsStringKeys.BusinessTypeCatalogueAdded, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["categories"] = count,
                ["brands"] = amount,
            });
        }

        return categories > 0
            ? localiser.Text(SettingsStringKeys.BusinessTypeCategoriesAdded, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["categories"] = count,
            })
            : localiser.Text(SettingsStringKeys.BusinessTypeBrandsAdded, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["brands"] = amount,
            });
    }

    /// <summary>The labels of the known settings among the ids, joined with
    /// the translated list separator; unknown ids are skipped.</summary>
    private static string Names(ILocaliser localiser, IReadOnlyList<string> ids)
    {
        // An id not in SettingsCatalog.All yields no label, so the joined text can be empty even
        // when ids were given.
        IEnumerable<string> labels = ids
            .Select(id => SettingsCatalog.All.FirstOrDefault(each => each.Id == id))
            .Where(definition => definition is not null)
            .Select(definition => localiser.Text(SettingsStringKeys.Label(definition!)));

        return string.Join(localiser.Text(SettingsStringKeys.BusinessTypeListSeparator), labels);
    }

    private static Dictionary<string, string> Count(int count) =>
        new(StringComparer.Ordinal) { ["count"] = count.ToString(CultureInfo.InvariantCulture) };
}
