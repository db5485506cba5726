namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Receives one call for each missing key. Translation and resource gaps come in through separate
/// methods, matching MissingStringKind.
/// </summary>
public interface IMissingStringSink
{
    void MissingTranslation(ResourceKey key, LanguageTag language);

    void MissingResource(ResourceKey key, LanguageTag language);
}

/// <summary>
/// How the string provider behaves when it is asked for a key it does
/// not know.
/// </summary>
public enum MissingResourcePolicy
{
    /// <summary>
    /// Members start at 1, so a default value of 0 is not a valid policy.
    /// </summary>
    Raise = 1,

    ReportAndMark = 2,
}
