using TalroVia.Application.Security;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Compositions that reflect configuration declarations into search entries.
/// Each page's declaration is the single source; this registry is only
/// aggregation.
/// </summary>
public sealed class SettingsSearchCatalogue
{
    private readonly List<SettingsSearchEntry> entries = [];

    /// <summary>
    /// Register one page's declaration. A setting naming a tab the page did
    /// not declare is a programming error, not a search concern: it means the
    /// page composed one description twice over.
    /// </summary>
    public void AddPage(
        NavigationDestination destination,
        IReadOnlyList<SettingsTabSpec> tabs,
        IReadOnlyList<SettingSpec> settings)
    {
        // Both lists are enumerated below, so null is rejected before any entry is added.
        ArgumentNullException.ThrowIfNull(tabs);
        ArgumentNullException.ThrowIfNull(settings);

        foreach (SettingSpec setting in settings)
        {
            SettingsTabSpec? tab = null;

            // A setting with no tab key sits on the page itself and renders with no tab title.
            if (setting.TabKey is not null)
            {
                tab = tabs.FirstOrDefault(candidate => string.Equals(candidate.Key, setting.TabKey, StringComparison.Ordinal))
                    ?? throw new ArgumentException(
                        $"Setting '{setting.Id}' names tab '{setting.TabKey}', which {destination} did not declare.",
                        nameof(settings));
            }

            // Ids are unique per destination only; the same id may appear on two pages. A
            // duplicate found midway leaves the earlier settings of this call already added.
            if (entries.Any(entry => entry.Destination == destination && string.Equals(entry.Id, setting.Id, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    $"{destination} registers '{setting.Id}' twice.",
                    nameof(settings));
            }

            entries.Add(new SettingsSearchEntry(
                setting.Id,
                destination,
                setting.TabKey,
                tab?.Title,
                setting.Label,
                setting.Explanation,
                setting.Synonyms ?? SettingsSynonyms.For(setting.Id),
                setting.RequiredPermission,
                setting.Feature));
        }
    }

    /// <summary>
    /// The hits for this session. Visible navigation and permission feed the
    /// same predicate as the page lists, so an action never discoverable on
    /// its page cannot be found here either.
    /// </summary>
    public IReadOnlyList<SettingsSearchEntry> PermittedFor(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);

        // Only destinations the navigation would list for these permissions count, so a hit never
        // leads to a page the user cannot open.
        HashSet<NavigationDestination> pages =
        [
            .. NavigationGenerator.Generate(permissions, true).Select(entry => entry.Destination),
        ];

        // All three gates must pass: page visible, setting permission held, and feature included
        // in the edition.
        return
        [
            .. entries
                .Where(entry => pages.Contains(entry.Destination)
                    && permissions.Has(entry.Permission)
                    && TalroVia.Core.Editions.EditionFeatures.Has(entry.Feature)),
        ];
    }
}
