using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// The catalogue entry declares its own label key and permission.
/// </summary>
public sealed record NavigationEntry(
    NavigationDestination Destination,
    ResourceKey Label,
    PermissionKey? RequiredPermission = null,
    string? Icon = null);

/// <summary>
/// A top-level catalogue entry and the children that hang beneath it. The sidebar draws the category as a
/// collapsible expander.
/// </summary>
/// <param name="Children">The children drawn beneath the entry.</param>
/// <param name="HiddenChildren">The children this copy does not ship.</param>
public sealed record NavigationCategory(
    NavigationEntry Entry,
    IReadOnlyList<NavigationEntry> Children,
    IReadOnlyList<NavigationEntry>? HiddenChildren = null)
{
    /// <summary>
    /// Never null for callers, even when no hidden children were given.
    /// </summary>
    public IReadOnlyList<NavigationEntry> Hidden => HiddenChildren ?? [];

    public bool HasChildren => Children.Count > 0;
}
