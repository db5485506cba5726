namespace TalroVia.Presentation.Localisation;

/// <summary>The search-rebuild surface's keys: the drawer's progress line, the disclosure line, and the drawer's named failure
/// states.</summary>
public static class SearchRebuildStringKeys
{
    /// <summary>
    /// Progress line shown while the search index is rebuilt.
    /// </summary>
    public static readonly ResourceKey Progress = ResourceKey.For("search.rebuild.progress");
    public static readonly ResourceKey Disclosure = ResourceKey.For("search.rebuild.disclosure");
    /// <summary>
    /// Failure states: the rebuild matched nothing, failed, or runs after a rename.
    /// </summary>
    public static readonly ResourceKey NothingMatched = ResourceKey.For("search.rebuild.nothing-matched");
    public static readonly ResourceKey Failed = ResourceKey.For("search.rebuild.failed");
    public static readonly ResourceKey AfterRename = ResourceKey.For("search.rebuild.after-rename");
}
