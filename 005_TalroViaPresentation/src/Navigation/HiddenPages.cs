using TalroVia.Application.Settings;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// The business-type pages this copy exposes, each with its navigation destination. The
/// Settings screen offers the descriptors of a business type, which is all the tenant ever stores;
/// only the front end learns where a descriptor leads. An unknown descriptor simply leads nowhere.
/// </summary>
public static class HiddenPages
{
    /// <summary>
    /// Codes are matched ordinally, so case and spelling must equal what the Settings screen
    /// stores.
    /// </summary>
    private static readonly (string Code, NavigationDestination Destination)[] Pages =
    [
        ("products.devices", NavigationDestination.ProductsDevices),
        ("stock.batches", NavigationDestination.StockBatches),
        ("products.variants", NavigationDestination.ProductsVariants),
        ("money.store_credits", NavigationDestination.MoneyStoreCredits),
    ];

    /// <summary>Every page this copy ships, so the Settings screen offers nothing that could not open.</summary>
    public static IReadOnlyList<(string Code, NavigationDestination Destination)> Offered() =>
        [.. Pages.Where(page => DestinationFeature.IsInBuild(page.Destination))];

    /// <summary>The destination a hidden-page descriptor opens, or none for one this copy does not know.</summary>
    public static NavigationDestination DestinationOf(string code)
    {
        // Linear scan is fine for this short table; on duplicate codes the first entry wins.
        foreach ((string Code, NavigationDestination Destination) page in Pages)
        {
            if (string.Equals(page.Code, code, StringComparison.Ordinal))
            {
                return page.Destination;
            }
        }
        // None marks an unknown code, including null or empty input.
        return NavigationDestination.None;
    }

    /// <summary>The destinations the stored descriptors resolve to. Store Credits is left out
    /// while the store-credit feature is on.</summary>
    public static IReadOnlySet<NavigationDestination> Resolve(string? stored, bool storeCreditIsOn)
    {
        // A set, so a code stored twice yields its destination once.
        HashSet<NavigationDestination> reachable = [];
        foreach (string code in BusinessTypePages.Parse(stored))
        {
            NavigationDestination destination = DestinationOf(code);
            // Store Credits is dropped while the store-credit feature is on. Unknown codes are
            // skipped rather than failing.
            if (destination != NavigationDestination.None
                && !(destination == NavigationDestination.MoneyStoreCredits && storeCreditIsOn))
            {
                reachable.Add(destination);
            }
        }
        return reachable;
    }
}
