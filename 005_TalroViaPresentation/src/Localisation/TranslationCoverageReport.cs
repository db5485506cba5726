using System.Globalization;
using System.Text;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// How complete one target language is, seen against English - the report the translation
/// CI gate and the review process read.
/// </summary>
/// <remarks>
/// <para>
/// <b>Line 8.</b> English is authoritative and the sweep keeps it the mirror of the code,
/// so a key one language translates and another does not is a gap every object-built string
/// for it still closes on English at runtime - the report says where the gaps are before a
/// cashier finds one.
/// </para>
/// <para>
/// <b>Stale.</b> A translation made against an English sentence that has since been reworded
/// carries the sentence it was made from, and this is how that is seen: a reworded master
/// string does not silently ship the old translation of it.
/// </para>
/// </remarks>
public static class TranslationCoverageReport
{
    /// <summary>How <paramref name="target"/> stands against <paramref name="english"/>.</summary>
    public static TranslationCoverage For(StringCatalog english, StringCatalog target)
    {
        // Both catalogues are required. A null one throws before any list is built.
        ArgumentNullException.ThrowIfNull(english);
        ArgumentNullException.ThrowIfNull(target);

        var translated = new List<string>();
        var untranslated = new List<string>();
        var stale = new List<string>();
        // English keys set the denominator. A key that exists only in the target is never counted
        // here and turns up below as orphaned.
        foreach (string key in english.Keys)
        {
            ResourceKey resourceKey = ResourceKey.For(key);
            // A key the target lacks is untranslated and is never checked for staleness.
            if (!target.TryGet(resourceKey, out StringResource? resource))
            {
                untranslated.Add(key);
                continue;
            }

            // The key came from English's own Keys, so this lookup is expected to find a resource.
            // The null-forgiving use below relies on that.
            english.TryGet(resourceKey, out StringResource? source);
            // A translation with no recorded TranslatedFrom cannot be judged stale, so it counts
            // as translated.
            string? basedOn = resource!.TranslatedFrom;
            // The comparison is ordinal, so any change to the English text makes the translation
            // stale, even a change of case or spacing.
            if (basedOn is not null && !string.Equals(basedOn, SourceTextOf(source!), StringComparison.Ordinal))
            {
                stale.Add(key);
                continue;
            }

            translated.Add(key);
        }

        // Orphaned keys are target entries with no English counterpart. Their count is separate
        // from the translated total.
        var orphaned = target.Keys.Where(key => !english.TryGet(ResourceKey.For(key), out _)).ToList();

        // Every list is sorted ordinally, so the report reads the same on every machine and
        // culture.
        return new TranslationCoverage(
            target.Language,
            translated.OrderBy(key => key, StringComparer.Ordinal).ToList(),
            untranslated.OrderBy(key => key, StringComparer.Ordinal).ToList(),
            stale.OrderBy(key => key, StringComparer.Ordinal).ToList(),
            orphaned.OrderBy(key => key, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Every non-English language bundled in <paramref name="catalogs"/>, against English - the
    /// whole report the gate reads.
    /// </summary>
    public static IReadOnlyList<TranslationCoverage> ForAll(ICatalogSource catalogs)
    {
        ArgumentNullException.ThrowIfNull(catalogs);

        // English is loaded once and shared by every comparison.
        StringCatalog english = catalogs.Load(LanguageTag.English);
        return catalogs.AvailableLanguages
            .Select(language => For(english, catalogs.Load(language)))
            .ToList();
    }

    /// <summary>
    /// The report as text. <paramref name="reached"/>, when it is read, adds the strings the
    /// application actually asked for, most-seen first - the report of what a locale's own UI
    /// reaches that its catalogue does not certify.
    /// </summary>
    public static string Render(IReadOnlyList<TranslationCoverage> coverage, MissingStringLog? reached = null)
    {
        ArgumentNullException.ThrowIfNull(coverage);

        var report = new StringBuilder();
        report.AppendLine("Translation coverage (LOC-I18N-009)");

        foreach (TranslationCoverage language in coverage)
        {
            report.AppendLine();
            // The invariant culture keeps counts formatted the same whatever the host culture is.
            report.AppendLine(CultureInfo.InvariantCulture,
                $"[{language.Language}] {language.Translated.Count} of {language.SourceKeyCount} translated"
                + $", {language.Stale.Count} stale, {language.Orphaned.Count} orphaned");
            Append(report, "untranslated", language.Untranslated);
            Append(report, "stale", language.Stale);
            Append(report, "orphaned", language.Orphaned);
        }

        // The runtime section appears only when a log is passed and holds at least one record.
        if (reached is not null && !reached.IsEmpty)
        {
            report.AppendLine();
            report.AppendLine("Reached at runtime, most-seen first:");
            foreach (MissingStringRecord record in reached.Records)
            {
                report.AppendLine(CultureInfo.InvariantCulture,
                    $"  {record.Key} [{record.Language}] {record.Kind} x{record.Occurrences}");
            }
        }

        return report.ToString();
    }

    private static void Append(StringBuilder report, string heading, IReadOnlyList<string> keys)
    {
        // An empty list writes nothing, not even its heading.
        if (keys.Count == 0)
        {
            return;
        }

        report.AppendLine(CultureInfo.InvariantCulture, $"  {heading}:");
        foreach (string key in keys)
        {
            report.AppendLine(CultureInfo.InvariantCulture, $"    {key}");
        }
    }

    /// <summary>
    /// A plural resource is compared through its Other form. A non-plural one is assumed to carry
    /// Text.
    /// </summary>
    private static string SourceTextOf(StringResource resource) =>
        resource.IsPlural ? resource.Form(PluralCategory.Other) : resource.Text!;
}
