namespace TalroVia.Presentation.Localisation;

/// <summary>
/// What one locale currently translates and what it still owes.
/// </summary>
/// <remarks>
/// <para>
/// <c>Stale</c> lists translations whose English has changed since they were
/// made; such a language would otherwise be silently half-English, which is why
/// coverage is a measured release gate.
/// </para>
/// <para>
/// <c>Orphaned</c> lists keys a locale still holds that English no longer has:
/// a key renamed in English is missing in every locale, which reads as
/// untranslated rather than as deleted.
/// </para>
/// </remarks>
public sealed record TranslationCoverage(
    LanguageTag Language,
    IReadOnlyList<string> Translated,
    IReadOnlyList<string> Untranslated,
    IReadOnlyList<string> Stale,
    IReadOnlyList<string> Orphaned)
{
    /// <summary>The number of English keys this locale was measured against.</summary>
    public int SourceKeyCount => Translated.Count + Untranslated.Count + Stale.Count;

    /// <summary>True when the release gate passes for this locale.</summary>
    public bool IsComplete => Untranslated.Count == 0 && Stale.Count == 0 && Orphaned.Count == 0;
}
