namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the Sales screen's searchable more-actions catalogue uses:
/// the command strip's own "More actions..." command, the single
/// "/" key that opens that shortcut-assist, the palette's title,
/// search placeholder and Cancel.
/// </summary>
public static class MoreActionsStringKeys
{
    // The command strip's "More actions..." command.
    public static readonly ResourceKey Command = ResourceKey.For("sales.command.more_actions");

    // The shortcut that opens this assist: "/" alone never types into a
    // field.
    public static readonly ResourceKey KeySlash = ResourceKey.For("sales.key.slash");

    // --- The palette's own words ---
    public static readonly ResourceKey Title = ResourceKey.For("sales.more_actions.title");

    public static readonly ResourceKey SearchLabel = ResourceKey.For("sales.more_actions.search");

    /// <summary>
    /// SelectHint and Run belong to the palette itself, apart from the command strip's Command key
    /// that opens it.
    /// </summary>
    public static readonly ResourceKey SelectHint = ResourceKey.For("sales.more_actions.select_hint");

    public static readonly ResourceKey NoMatches = ResourceKey.For("sales.more_actions.no_matches");

    public static readonly ResourceKey Cancel = ResourceKey.For("sales.more_actions.cancel");

    public static readonly ResourceKey Run = ResourceKey.For("sales.more_actions.run");
}
