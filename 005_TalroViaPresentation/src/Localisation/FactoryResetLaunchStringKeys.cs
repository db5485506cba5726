namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Words the startup window uses while it clears a site — "Clearing site…" under a spinner, and the refusal
/// for when the site is still there. Checked before a login window is built: by then the catalogs in the
/// executable are loaded, but the machine's chosen catalog is not, so a refusal with no container to read
/// would have a count it could not say.
/// </summary>
public static class FactoryResetLaunchStringKeys
{
    /// <summary>
    /// These keys are read before the chosen catalog is loaded, so every one of them must also be
    /// present in the catalogs embedded in the program.
    /// </summary>
    public static readonly ResourceKey Clearing = ResourceKey.For("launch.factoryReset.clearing");
    public static readonly ResourceKey IncompleteTitle = ResourceKey.For("launch.factoryReset.incomplete.title");
    public static readonly ResourceKey IncompleteBody = ResourceKey.For("launch.factoryReset.incomplete.body");
    public static readonly ResourceKey IncompleteSafe = ResourceKey.For("launch.factoryReset.incomplete.safe");
    public static readonly ResourceKey IncompleteHelp = ResourceKey.For("launch.factoryReset.incomplete.help");
    /// <summary>
    /// The two buttons on the refusal window: try clearing the site again, or close the window.
    /// </summary>
    public static readonly ResourceKey TryAgain = ResourceKey.For("launch.factoryReset.incomplete.try-again");
    public static readonly ResourceKey Close = ResourceKey.For("launch.factoryReset.incomplete.close");
}
