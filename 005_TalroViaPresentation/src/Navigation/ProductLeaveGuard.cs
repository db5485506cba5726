using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// Vetoes leaving the Products page while its form holds an unsaved product edit, the way
/// <see cref="DraftLeaveGuard"/> does for drafts: <see cref="MayLeaveFor"/> asks the page, and the
/// held-back navigation resumes once the user gives up the edit.
/// </summary>
public sealed class ProductLeaveGuard
{
    private readonly Func<NavigationDestination, bool> navigateTo;
    private readonly Func<NavigationDestination?> currentDestination;
    private ProductsViewModel? products;

    /// <summary>
    /// The destination currently being resumed after the user chose to leave; None when no resumed
    /// navigation is in flight.
    /// </summary>
    private NavigationDestination passing;

    public ProductLeaveGuard(Func<NavigationDestination, bool> navigateTo, Func<NavigationDestination?> currentDestination)
    {
        ArgumentNullException.ThrowIfNull(navigateTo);
        ArgumentNullException.ThrowIfNull(currentDestination);
        this.navigateTo = navigateTo;
        this.currentDestination = currentDestination;
    }

    /// <summary>The Products page the guard asks; a rebuilt page replaces the earlier one.</summary>
    public void Attach(ProductsViewModel page)
    {
        ArgumentNullException.ThrowIfNull(page);
        products = page;
    }

    /// <summary>
    /// May the shell go to <paramref name="destination"/>? False while the Products page is asking
    /// about its unsaved edit; navigation resumes if the user gives the edit up.
    /// </summary>
    public bool MayLeaveFor(NavigationDestination destination)
    {
        // Lets the navigation started by Continue pass without asking the page again.
        if (passing == destination)
        {
            return true;
        }
        // Only leaving the Products page is asked about; staying on it is not leaving.
        if (products is not { } page
            || currentDestination() != NavigationDestination.ProductsProducts
            || destination == NavigationDestination.ProductsProducts)
        {
            return true;
        }
        return page.RequestLeave(() => Continue(destination));
    }

    private void Continue(NavigationDestination destination)
    {
        // Reset in finally so a throwing navigation cannot leave the bypass set for later requests.
        passing = destination;
        try
        {
            navigateTo(destination);
        }
        finally
        {
            passing = NavigationDestination.None;
        }
    }
}
