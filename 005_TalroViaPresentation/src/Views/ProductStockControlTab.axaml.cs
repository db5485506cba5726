using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Product editor Stock Control tab. Reads the shared
/// <see cref="ProductsViewModel"/> — its draft fields and location-
/// scoped choosers — so it shows the same editing session as the
/// product's other tabs.
/// </summary>
[EditionFeature(Feature.AdvancedStockControls)]
public sealed partial class ProductStockControlTab : UserControl
{
    public ProductStockControlTab()
    {
        InitializeComponent();
    }

    private void OnLowStockWarningClick(object? sender, RoutedEventArgs e)
    {
        // Click runs after the two-way binding has written the new state, so this reads the ticked
        // value; unticking does nothing here.
        if (DataContext is not ProductsViewModel vm || !vm.LowStockWarning)
        {
            return;
        }

        // This must run before the posted recompute, which is queued for after the toggle settles.
        vm.LowStockWarningTicked();

        // Recompute after the toggle has settled, at input priority.
        Avalonia.Threading.Dispatcher.UIThread.Post(vm.ApplyLowStockFormulaBox,
            Avalonia.Threading.DispatcherPriority.Input);
    }

    private void OnStockLocationChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ProductsViewModel vm)
        {
            // SelectionChanged also fires when the binding sets SelectedStockLocation, not only on
            // user picks.
            vm.StockLocationChanged();
        }
    }

    private void OnResetLevels(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ProductsViewModel vm)
        {
            // The handler stays synchronous; the reset task goes to Observe and is not awaited.
            ProductsPageView.Observe(vm.ResetLevelsAsync());
        }
    }
}
