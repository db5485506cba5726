using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// A searchable row derived from a <see cref="SettingSpec"/>. Everything a
/// hit renders, plus the visibility predicate the key provides.
/// </summary>
public sealed record SettingsSearchEntry(
    string Id,
    NavigationDestination Destination,
    string? TabKey,
    ResourceKey? TabTitle,
    ResourceKey Label,
    ResourceKey? Explanation,
    ResourceKey? Synonyms,
    PermissionKey Permission,
    Feature? Feature);
