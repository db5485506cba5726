/*
 * Builds the localised text for a Purchases page that is still pending. The constructor stores a
 * localiser, a resource key and a callback for opening suppliers. It then resolves the heading,
 * the body text and the button label into properties that are read-only from outside.
 */
namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

/// <summary>
/// A pending Purchases page telling the manager where its data is, so the page is a route toward
/// real work rather than a dead end.
/// </summary>
public sealed class PurchasesPagePendingViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly ResourceKey where;
    private readonly Func<bool> openSuppliers;

    public PurchasesPagePendingViewModel(
        ILocaliser localiser, NavigationDestination page, ResourceKey where, Func<bool> openSuppliers)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(openSuppliers);

        this.localiser = localiser;
        this.where = where;
        this.openSuppliers = openSuppliers;
        // Page must be assigned before Resolve runs, because the heading reads its navigation
        // label.
        Page = page;
        Resolve();
    }

    public NavigationDestination Page { get; }

    public Symbol Glyph { get; } = Symbol.Clipboard;

    public string Heading { get; private set; } = string.Empty;

    public string Text { get; private set; } = string.Empty;

    public string OpenSuppliersLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Passes the callback's result straight through, with no checks of its own.
    /// </summary>
    public bool OpenSuppliers() => openSuppliers();

    protected override void Resolve()
    {
        // The heading's "page" placeholder is filled with Page's localised navigation label, so
        // one key serves every pending page.
        Heading = localiser.Text(
            PurchasesStringKeys.PendingHeading,
            new Dictionary<string, string> { ["page"] = localiser.Text(NavigationGenerator.LabelFor(Page)) });
        Text = localiser.Text(where);
        OpenSuppliersLabel = localiser.Text(PurchasesStringKeys.PendingOpenSuppliers);
    }
}
