namespace TalroVia.Presentation.Setup;

/// <summary>
/// A rendered search hit: the entry plus the strings a row shows, with tab
/// and page titles resolved for this session's language.
/// </summary>
public sealed record SettingsSearchHit(
    SettingsSearchEntry Entry,
    string Label,
    string PageTitle,
    string? TabTitle,
    SettingsMatchKind Kind);
