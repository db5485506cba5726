namespace TalroVia.Application.Help;

/// <summary>Where the catalogue's raw content is read from.</summary>
public interface IHelpCatalogSource
{
    /// <summary>
    /// The languages this source can build.
    /// </summary>
    IReadOnlyList<string> AvailableLanguages { get; }

    /// <summary>
    /// Every article, for the given language.
    /// </summary>
    IReadOnlyList<HelpArticle> Load(string language);
}
