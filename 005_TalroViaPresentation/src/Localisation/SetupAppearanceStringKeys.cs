/*
 * Holds the keys for the setup appearance page as static read-only fields, each built once by
 * ResourceKey.For from a dotted string under "setup.appearance.". The keys cover the colour card
 * with its dark-mode switch and restart confirmation, the startup card, and the beta channel
 * switch. Fields are initialised in textual order when the class is first touched, and none reads
 * another, so reordering them changes nothing.
 */
namespace TalroVia.Presentation.Localisation;

public static class SetupAppearanceStringKeys
{
    public static readonly ResourceKey Menu = ResourceKey.For("setup.appearance.menu");
    /// <summary>Introduction shown at the top of the page.</summary>
    public static readonly ResourceKey Intro = ResourceKey.For("setup.appearance.intro");
    public static readonly ResourceKey CardColours = ResourceKey.For("setup.appearance.card.colours");
    public static readonly ResourceKey DarkLabel = ResourceKey.For("setup.appearance.dark.label");
    public static readonly ResourceKey DarkExplanation = ResourceKey.For("setup.appearance.dark.explanation");
    /// <summary>Plain-English comparison for the Find screen's term map.</summary>
    public static readonly ResourceKey DarkSynonyms = ResourceKey.For("setup.appearance.dark.synonyms");
    public static readonly ResourceKey RestartNote = ResourceKey.For("setup.appearance.restart_note");
    /// <summary>
    /// There are two confirm titles, one for each direction of the switch. The note, restart and
    /// cancel keys after them are single, with no dark or light variant.
    /// </summary>
    public static readonly ResourceKey ConfirmDarkTitle = ResourceKey.For("setup.appearance.confirm.dark_title");
    public static readonly ResourceKey ConfirmLightTitle = ResourceKey.For("setup.appearance.confirm.light_title");
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("setup.appearance.confirm.note");
    public static readonly ResourceKey ConfirmRestart = ResourceKey.For("setup.appearance.confirm.restart");
    public static readonly ResourceKey ConfirmCancel = ResourceKey.For("setup.appearance.confirm.cancel");
    public static readonly ResourceKey SaveFailed = ResourceKey.For("setup.appearance.save_failed");
    // --- What opens when the till is switched on ---
    public static readonly ResourceKey CardStartup = ResourceKey.For("setup.appearance.card.startup");
    public static readonly ResourceKey StartupLabel = ResourceKey.For("setup.appearance.startup.label");
    public static readonly ResourceKey StartupExplanation = ResourceKey.For("setup.appearance.startup.explanation");
    /// <summary>Plain-English comparison for the Find screen's term map.</summary>
    public static readonly ResourceKey StartupSynonyms = ResourceKey.For("setup.appearance.startup.synonyms");
    public static readonly ResourceKey StartupFailed = ResourceKey.For("setup.appearance.startup.failed");
    // --- Beta channel switcher ---
    public static readonly ResourceKey Beta = ResourceKey.For("setup.appearance.beta");
    public static readonly ResourceKey BetaHint = ResourceKey.For("setup.appearance.beta_hint");
}
