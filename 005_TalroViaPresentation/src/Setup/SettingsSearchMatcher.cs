using TalroVia.Core.Search;

namespace TalroVia.Presentation.Setup;

/// <summary>Which catalogue field a setting matched on.</summary>
public enum SettingsMatchKind
{
    /// <summary>
    /// Declaration order is the ranking: a lower value is a better match, and Match relies on this
    /// order.
    /// </summary>
    Label,
    Synonym,
    Explanation,
}

/// <summary>
/// Folds and matches search phrases through the shared host-search normaliser,
/// so the settings and host searches agree on what a word is. Matching is
/// case- and diacritic-insensitive substring over the folded catalogue text; a
/// query matches only when every term is present.
/// </summary>
public static class SettingsSearchMatcher
{
    /// <summary>The phrase folded to single-space words, host-search rules.</summary>
    public static string Fold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return string.Join(
            ' ',
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(SearchNormaliser.Normalise)
                .Where(word => word.Length > 0));
    }

    /// <summary>The folded words of a query; empty when nothing is left.</summary>
    public static IReadOnlyList<string> Terms(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        string folded = Fold(query);
        return folded.Length == 0
            ? Array.Empty<string>()
            : folded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The field a query matched on, in catalogue order so the label wins a
    /// tie; null when any term is absent. An empty term list matches nothing.
    /// </summary>
    public static SettingsMatchKind? Match(
        IReadOnlyList<string> terms,
        string label,
        string synonyms,
        string explanation)
    {
        if (terms.Count == 0)
        {
            return null;
        }

        // Explanation is the weakest kind, so any stronger field seen for some term lowers the
        // result.
        SettingsMatchKind best = SettingsMatchKind.Explanation;
        foreach (string term in terms)
        {
            // Each term takes the first field containing it, label before synonym before
            // explanation. For terms "tax" in label and "round" only in explanation, the result is
            // Label.
            SettingsMatchKind? field = label.Contains(term, StringComparison.Ordinal)
                ? SettingsMatchKind.Label
                : synonyms.Contains(term, StringComparison.Ordinal)
                    ? SettingsMatchKind.Synonym
                    : explanation.Contains(term, StringComparison.Ordinal)
                        ? SettingsMatchKind.Explanation
                        : null;

            if (field is null)
            {
                return null;
            }

            if (field.Value < best)
            {
                best = field.Value;
            }
        }

        return best;
    }
}
