using System.Collections.Frozen;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace TalroVia.Composition;

/// <summary>
/// Which destinations the page cache may hold. A cache hit stands in for a rebuild, so a destination is
/// cacheable only when it is allowed by the policy and is not one that is never kept. The production
/// policy allows nothing.
/// </summary>
public sealed class PageCachePolicy
{
    /// <summary>
    /// The destinations named as candidates for caching.
    /// </summary>
    public static readonly FrozenSet<NavigationDestination> Allowlist = FrozenSet.ToFrozenSet([ NavigationDestination.ReportsStock, NavigationDestination.ProductsDashboard, NavigationDestination.PurchasesOrders, NavigationDestination.CashManagement]);

    /// <summary>
    /// The destinations never held in a cache, whatever a policy allows.
    /// </summary>
    public static readonly FrozenSet<NavigationDestination> NeverKept = FrozenSet.ToFrozenSet(SetupPagesNotKept());

    /// <summary>
    /// The destinations that take the arrival of a completed setup when they are composed.
    /// </summary>
    public static readonly FrozenSet<NavigationDestination> TakesSetupArrivalWhenComposed = FrozenSet.ToFrozenSet(new[] { NavigationDestination.ProductsImport, NavigationDestination.ProductsBarcodeLabels, NavigationDestination.ProductsBarcodeDesigns });

    /// <summary>
    /// Holds what the policy allows; the never-kept set is applied on top in IsCacheable, so no
    /// policy can admit those destinations.
    /// </summary>
    private readonly FrozenSet<NavigationDestination> allowed;

    private static NavigationDestination[] SetupPagesNotKept() =>
    [
        NavigationDestination.Settings, NavigationDestination.SetupBusiness, NavigationDestination.SetupPointOfSale,
        NavigationDestination.SetupReturns, NavigationDestination.SetupNumbering, NavigationDestination.SetupHardware,
        NavigationDestination.SetupBackup, NavigationDestination.SetupImportExport, NavigationDestination.SetupLicence,
        NavigationDestination.SetupMore, NavigationDestination.SetupReceiptDesign, NavigationDestination.SetupInvoiceDesign,
        NavigationDestination.SetupIntegrations, NavigationDestination.SetupChecklist, NavigationDestination.SetupNetwork,
        NavigationDestination.SetupAlerts, NavigationDestination.SetupAppearance,
    ];

    private PageCachePolicy(FrozenSet<NavigationDestination> allowed) => this.allowed = allowed;

    /// <summary>Empty.</summary>
    public static PageCachePolicy Production { get; } = new([]);

    /// <summary>A policy whose cache may hold exactly <paramref name="destinations"/>. For tests only.</summary>
    public static PageCachePolicy Allowing(params NavigationDestination[] destinations)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        return new PageCachePolicy(destinations.ToFrozenSet());
    }

    /// <summary>Whether <paramref name="destination"/> may ever be held in a cache.</summary>
    public bool IsCacheable(NavigationDestination destination) =>
        this.allowed.Contains(destination) && !NeverKept.Contains(destination);

    /// <summary>
    /// Whether <paramref name="page"/>, or any of its logical descendants, is a settings frame that does
    /// not refresh when shown - a page a cache hit would hand back stale, and which must therefore not be
    /// filed.
    /// </summary>
    internal static bool RegistersWhatACacheHitCannotRestore(Control page) =>
        IsSetupFrameThatDoesNotRefresh(page)
        || page.GetLogicalDescendants().Any(each => each is Control control && IsSetupFrameThatDoesNotRefresh(control));

    /// <summary>
    /// A host counts as stale unless its view-model positively says it refreshes when shown, so a
    /// host with no or another view-model is never filed; any control whose settings view-model
    /// says it does not refresh is caught too.
    /// </summary>
    private static bool IsSetupFrameThatDoesNotRefresh(Control control) =>
        (control is SettingsPageHost
             && control.DataContext is not SettingsPageViewModel { RefreshesWhenShown: true })
        || (control.DataContext is SettingsPageViewModel { RefreshesWhenShown: false });
}
