namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Where the string catalogues come from: one parsed catalogue per language, and the roster of
/// languages that have one.
/// </summary>
public interface ICatalogSource
{
    /// <summary>The catalogue for <paramref name="language"/>; throws when none is shipped.</summary>
    StringCatalog Load(LanguageTag language);

    /// <summary>Every language a catalogue is shipped for.</summary>
    IReadOnlyList<LanguageTag> AvailableLanguages { get; }
}
