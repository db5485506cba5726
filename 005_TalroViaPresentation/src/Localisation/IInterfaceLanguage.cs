namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The running app's interface language as the shell and the composition root hold it: the strings
/// in force now, the languages on offer, and the three ways the language changes.
/// </summary>
public interface IInterfaceLanguage : ILocaliser
{
    /// <summary>Raised after the language in force changes.</summary>
    event EventHandler<LanguageChangedEventArgs>? LanguageChanged;

    /// <summary>Every language a catalogue is shipped for, named for the chooser.</summary>
    IReadOnlyList<LanguageChoice> AvailableLanguages { get; }

    /// <summary>Where strings asked for and not found are recorded.</summary>
    MissingStringLog MissingStrings { get; }

    /// <summary>Puts a person's remembered language, or the business default, in force.</summary>
    void SignIn(Guid user);

    /// <summary>Puts the business default in force and forgets who was signed in.</summary>
    void SignOut();

    /// <summary>Puts <paramref name="language"/> in force, remembered for the person signed in.</summary>
    void SelectLanguage(LanguageTag language);
}
