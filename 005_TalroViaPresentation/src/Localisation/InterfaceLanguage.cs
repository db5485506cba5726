using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The running app's current interface language.
/// </summary>
/// <remarks>
/// Windows read their strings through <see cref="ILocaliser"/> and listen to
/// <see cref="LanguageChanged"/>. The language changes only through this class: on sign-in,
/// on sign-out, or when a language is chosen. Code that needs a string takes an
/// <see cref="ILocaliser"/> in its constructor, not this class: an ILocaliser cannot change the
/// language or remember a choice.
/// </remarks>
public sealed class InterfaceLanguage : IInterfaceLanguage, ILocaliser
{
    private readonly ICatalogSource _catalogs;
    private readonly IInterfaceLanguageStore _preferences;
    private readonly MissingResourcePolicy _policy;
    private readonly StringCatalog _english;
    private readonly Func<LanguageTag>? _businessDefault;

    private Localiser _current;
    private Guid? _user;

    public InterfaceLanguage(
        ICatalogSource catalogs,
        IInterfaceLanguageStore preferences,
        MissingResourcePolicy policy,
        MissingStringLog? missingStrings = null,
        Func<LanguageTag>? businessDefault = null)
    {
        // Only the catalogue source and the preference store are checked for null; a null log gets
        // a fresh one and a null business default means English.
        ArgumentNullException.ThrowIfNull(catalogs);
        ArgumentNullException.ThrowIfNull(preferences);

        _catalogs = catalogs;
        _preferences = preferences;
        _policy = policy;
        _businessDefault = businessDefault;
        MissingStrings = missingStrings ?? new MissingStringLog();

        // English is loaded first and kept for the object's life: every composed localiser falls
        // back to it, and Apply and ReadChoices reuse it rather than loading it again.
        _english = catalogs.Load(LanguageTag.English);
        // The app starts in English whatever the business default, so the first sign-in that lands
        // on another language raises LanguageChanged.
        _current = Compose(_english);
        // The list is read once here, so a catalogue added later is not offered until the object
        // is built again.
        AvailableLanguages = ReadChoices(catalogs, _english);
    }

    public MissingStringLog MissingStrings { get; }
    public IReadOnlyList<LanguageChoice> AvailableLanguages { get; }

    /// <summary>
    /// The keyboard shortcut map in effect; <see cref="ShortcutMap.Shipped"/> until another
    /// is set.
    /// </summary>
    public ShortcutMap Keyboard { get; set; } = ShortcutMap.Shipped;

    public event EventHandler<LanguageChangedEventArgs>? LanguageChanged;

    /// <summary>
    /// These members all read whichever localiser Apply last composed, so a window that keeps a
    /// string it read earlier shows the old language until it handles LanguageChanged.
    /// </summary>
    public LanguageTag Language => _current.Language;

    public bool IsRightToLeft => _current.IsRightToLeft;

    public string Text(ResourceKey key) => _current.Text(key);

    public string Text(ResourceKey key, IReadOnlyDictionary<string, string> arguments) =>
        _current.Text(key, arguments);

    public string Plural(
        ResourceKey key, int count, IReadOnlyDictionary<string, string>? arguments = null) =>
        _current.Plural(key, count, arguments);

    /// <summary>
    /// Put a user's preferred language in effect, or the business default when they have none.
    /// </summary>
    /// <remarks>
    /// While the user is signed in, a language they select is remembered as their preference.
    /// </remarks>
    public void SignIn(Guid user)
    {
        // The user is recorded before Apply, so a handler of LanguageChanged that calls
        // SelectLanguage writes the preference for this user.
        _user = user;
        Apply(_preferences.TryRead(user, out var preferred) ? preferred : BusinessDefault());
    }

    /// <summary>
    /// Drop the per-user preference and put the business default in effect.
    /// </summary>
    public void SignOut()
    {
        // Clearing the user first means a language chosen from a handler of this change is not
        // remembered against the user who left.
        _user = null;
        Apply(BusinessDefault());
    }

    public void SelectLanguage(LanguageTag language)
    {
        // The choice is written even when Apply found it already in effect, so picking the current
        // language still stores it as the user's preference.
        Apply(language);

        if (_user is { } user)
        {
            _preferences.Write(user, language);
        }
    }

    /// <summary>
    /// The delegate is called on every sign-in and sign-out, so a changed business default takes
    /// effect at the next one without rebuilding this object.
    /// </summary>
    private LanguageTag BusinessDefault() => _businessDefault?.Invoke() ?? LanguageTag.English;

    /// <summary>
    /// Change the language and tell the windows.
    /// </summary>
    /// <remarks>
    /// Applying the same language again changes nothing and tells nobody. Every window that
    /// draws its language once at construction would otherwise rebuild itself on a sign-out
    /// that leaves the language where it was.
    /// </remarks>
    private void Apply(LanguageTag language)
    {
        // LanguageTag compares its codes ordinally, so "EN" and "en" count as different languages
        // and switching between them loads a catalogue and raises the event.
        var previous = _current.Language;

        if (previous == language)
        {
            return;
        }

        // Any catalogue but English is loaded again on every switch to it; nothing here caches it.
        var primary = language == LanguageTag.English
            ? _english
            : _catalogs.Load(language);

        // _current is replaced before the log is cleared and the event raised, so handlers already
        // read the new language.
        _current = Compose(primary);

        // A language change opens the log afresh, so the report names what the interface
        // now on screen lacks.
        MissingStrings.Clear();

        // Handlers run on the caller's thread while this method is still running; an exception
        // from one escapes to SignIn, SignOut or SelectLanguage after _current has already
        // changed.
        LanguageChanged?.Invoke(this, new LanguageChangedEventArgs(previous, language));
    }

    private Localiser Compose(StringCatalog primary) =>
        new(primary, _english, _policy, MissingStrings);

    /// <summary>
    /// Which languages the language switch may offer, in the order the catalogue
    /// lists them, with each one's name written in that language.
    /// </summary>
    /// <remarks>
    /// A fault in the catalogue is thrown, not swallowed: it is the program's own data,
    /// shipped in its own assembly, and a program that cannot read it has nothing to show.
    /// </remarks>
    private static List<LanguageChoice> ReadChoices(ICatalogSource catalogs, StringCatalog english)
    {
        // A catalogue that lists no languages gives an empty menu, not English alone.
        var choices = new List<LanguageChoice>();

        foreach (var language in catalogs.AvailableLanguages)
        {
            // Each other catalogue is loaded in full only to read its own name; a failed load
            // stops construction.
            var catalog = language == LanguageTag.English
                ? english
                : catalogs.Load(language);

            // A name that is missing, or that is a plural, is shown as the language's own
            // code. Never as an empty line in the menu: a cashier choosing a language must be
            // able to tell one line from another.
            var name = catalog.TryGet(StringKeys.LanguageName, out var resource) && !resource.IsPlural
                ? resource.Text
                : language.Value;

            // The same language listed twice gives two lines, because nothing here removes
            // duplicates.
            choices.Add(new LanguageChoice(language, name));
        }

        return choices;
    }
}
