using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The product form's Variants tab <c>Edits</c> tier — the variant matrix workspace (Pro). The VIEW
/// half of the tier-swap seam: Lite's tab binds <see cref="VariantsTab"/>;
/// Pro's binds this. Removed from Lite. The view owns what no command can: the focused-pill move
/// (clicking a chip re-edits it in place while the grid stays put), the out-of-band
/// in-view adjust, and the zero-allocation grid-edit gesture router.
/// </summary>
[EditionFeature(Feature.VariantMatrix)]
public sealed partial class ProductVariantsTab : UserControl
{
    public ProductVariantsTab() => InitializeComponent();

    /// <summary>
    /// Null whenever the DataContext is not a ProductsViewModel, as before binding; every handler
    /// then does nothing.
    /// </summary>
    private ProductsViewModel? Model => DataContext as ProductsViewModel;

    // ---- grid commands (a UserControl — no Window builder to reach) ---------------------------

    private void OnPreviousVariantGridPage(object? sender, RoutedEventArgs e) => Model?.PreviousVariantGridPage();

    private void OnNextVariantGridPage(object? sender, RoutedEventArgs e) => Model?.NextVariantGridPage();

    private void OnClearVariantFilter(object? sender, RoutedEventArgs e) => Model?.ClearVariantFilter();

    private void OnApplyVariantBulk(object? sender, RoutedEventArgs e) => Model?.ApplyVariantBulk();

    private void OnNewAttribute(object? sender, RoutedEventArgs e) => Model?.BeginNewVariantAttribute();

    private void OnManageAttributes(object? sender, RoutedEventArgs e) => Model?.ManageOptions();

    /// <summary>
    /// The add-attribute chip's single responsibility: with attributes to take —
    /// everything real the workspace doesn't already have — open the picker; in a shop that has
    /// none, open the inline define strip (the whole left side). Every add-another-way is the
    /// picker's own footer — no choice is pushed on the merchant before they ask.
    /// </summary>
    private void OnAddAttribute(object? sender, RoutedEventArgs e)
    {
        // Model is read once into a local, so a DataContext change during the handler cannot swap
        // models between the null check and the call.
        var model = Model;
        if (model is null)
        {
            return;
        }

        // A shop with attributes to take goes to the picker; a shop with none goes straight to
        // defining one, so the chip never opens an empty list.
        if (model.HasShopAttributes)
        {
            // Opens the picker through its name from XAML; if the template has no control by that
            // name, FindControl yields null and the click does nothing.
            this.FindControl<MultiPickerBox>("VariantAttributeBox")?.Open();
        }
        else
        {
            model.BeginNewVariantAttribute();
        }
    }

    /// <summary>
    /// Take an attribute off the product from the pill itself — the BrarivanCross sits at the pill's
    /// end. Taking it off retires its options, which is what <c>IsOnProduct</c> does.
    /// </summary>
    private void OnTakeOffAttribute(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is VariantAttributeViewModel attribute)
        {
            // Setting the flag is the whole removal; the view model retires the attribute's
            // options when it turns false.
            attribute.IsOnProduct = false;
        }
    }

    /// <summary>
    /// Leave one combination out of the variants — the line's BrarivanCross sits at its left, on the
    /// coded/percent side, where it cannot be reached by a mis-swipe through the money entries.
    /// </summary>
    private void OnLeaveOut(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is VariantCombinationViewModel combination)
        {
            // Leaving a line out only sets the flag, so the line stays in the grid struck through
            // and OnPutBack can clear it again.
            combination.IsExcluded = true;
        }
    }

    /// <summary>Take an <c>Out</c> combination back in — from its struck line.</summary>
    private void OnPutBack(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is VariantCombinationViewModel combination)
        {
            combination.IsExcluded = false;
        }
    }

    private void OnDistributeStock(object? sender, RoutedEventArgs e) => Model?.OpenDistributeStock();

    /// <summary>
    /// The extra's own single responsibility: give the visible rows missing a
    /// scan-code a generated one (<c>VAR-…</c>), staged meanwhile.
    /// Only this tab's host offers it (Lite never renders this path).
    /// </summary>
    private void OnGiveBarcodes(object? sender, RoutedEventArgs e) => Model?.VariantGrid.StageAllMissingBarcodes();

    /// <summary>
    /// A row's own single responsibility: stage one generated scan-code, blank rows
    /// only — an assigned one is never touched. The row is the button's hand-off payload.
    /// </summary>
    private void OnGiveRowBarcode(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // The sender's DataContext is the row the button sits on; a button bound to anything else
        // stages nothing.
        if ((sender as Control)?.DataContext is VariantGridRowViewModel row)
        {
            // The row is picked by its Uid, not by its position, so the right row still gets the
            // scan-code after the grid pages or filters.
            model.VariantGrid.StageBarcode(row.Uid);
        }
    }

    /// <summary>
    /// The toolbar's <c>Cancel adjust</c>: drops the out-of-band adjust
    /// inputs and every matrix-cell edit — the panel's Cancel with the panel not in the way. No
    /// write. Applies only after the product is saved (gated by <c>CanAdjustStock</c>); the panel
    /// also offers the same Cancel inside its own thread.
    /// </summary>
    private void OnVariantGridCancelAdjust(object? sender, RoutedEventArgs e) => Model?.VariantGrid.DiscardMatrixEdits();

    /// <summary>
    /// The toolbar's <c>Adjust</c>: the one out-of-band stock write from the
    /// matrix — the visible rows' <c>Adjust ±</c> cells, applied as one prompt-driven ledger write
    /// (prompt &amp; record, never gate). Gated by <c>CanAdjustStock</c> (Edit + Adjust stock).
    /// </summary>
    private void OnVariantGridAdjust(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            // AdjustAsync's task is handed to ProductsPageView.Observe rather than awaited, so the
            // click handler returns at once and stays void; the adjust runs on while the grid
            // keeps taking input.
            ProductsPageView.Observe(model.VariantGrid.AdjustAsync());
        }
    }
}
