/*
 * Forwards clicks and keys from the On-Hand Report to the StockOnHandViewModel set as DataContext.
 * Every handler reads that model through Model, so with no model, or one of another type, the
 * handler does nothing. Tile, row, below-zero and movement-line buttons take their target from the
 * clicked control's own DataContext. Movement actions go through Model.Movements and do nothing
 * while it is null. The async search is handed to ViewTasks.Observe rather than awaited.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The On-Hand Report: the stock list with its search, location, tiles and chips, the below-zero
/// report, and one product's movements over the list. Code-behind turns clicks into model calls.
/// </summary>
public sealed partial class StockOnHandView : UserControl
{
    public StockOnHandView(StockOnHandViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        DataContext = model;
    }

    /// <summary>Design-time/tooling constructor.</summary>
    public StockOnHandView() => InitializeComponent();

    /// <summary>
    /// An `as` cast, so a DataContext of any other type yields null instead of throwing.
    /// </summary>
    private StockOnHandViewModel? Model => DataContext as StockOnHandViewModel;

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Typing only stores the text; Enter runs the search.
        if (e.Key == Key.Enter && Model is { } model)
        {
            // Marking Enter handled stops it from bubbling on. The search task is observed but not
            // awaited, so the key handler returns at once.
            e.Handled = true;
            ViewTasks.Observe(model.SearchAsync());
        }
    }

    private void OnCountStock(object? sender, RoutedEventArgs e) => Model?.CountStock();

    private void OnNewAdjustment(object? sender, RoutedEventArgs e) => Model?.NewAdjustment();

    private void OnEmptyAction(object? sender, RoutedEventArgs e) => Model?.EmptyStateAction();

    private void OnOpenTile(object? sender, RoutedEventArgs e)
    {
        // Inside an item template, the button's DataContext is the tile it was generated for. Any
        // other context is ignored.
        if ((sender as Control)?.DataContext is StockTileViewModel tile)
            Model?.OpenTile(tile);
    }

    private void OnOpenRow(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is StockOnHandRowViewModel row)
            Model?.Open(row);
    }

    private void OnPreviousPage(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            model.PageIndex--;
    }

    private void OnNextPage(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            model.PageIndex++;
    }

    private void OnOpenCause(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is StockBelowZeroRowViewModel row)
            Model?.OpenCause(row);
    }

    private void OnAdjustBelow(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is StockBelowZeroRowViewModel row)
            Model?.Adjust(row);
    }

    /// <summary>
    /// Movements may be null, and the null-conditional turns these handlers into no-ops then.
    /// </summary>
    private void OnMovementsBack(object? sender, RoutedEventArgs e) => Model?.Movements?.Back();

    private void OnMovementsOpenProduct(object? sender, RoutedEventArgs e) => Model?.Movements?.OpenProduct();

    private void OnMovementsAdjust(object? sender, RoutedEventArgs e) => Model?.Movements?.Adjust();

    private void OnMovementsOpenDocument(object? sender, RoutedEventArgs e)
    {
        // The line comes from the clicked control's row context, so only a button inside a
        // movement line opens a document.
        if ((sender as Control)?.DataContext is StockMovementLineViewModel line)
            Model?.Movements?.OpenDocument(line);
    }
}
