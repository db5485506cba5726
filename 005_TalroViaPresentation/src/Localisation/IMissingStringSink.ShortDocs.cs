/*
 * Takes two kinds of report, each carrying a resource key and a language tag.
 */
namespace TalroVia.Presentation.Localisation;

public interface IMissingStringSink
{
    void MissingTranslation(ResourceKey key, LanguageTag language);

    void MissingResource(ResourceKey key, LanguageTag language);
}
