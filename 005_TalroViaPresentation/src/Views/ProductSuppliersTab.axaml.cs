using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The Product form's Suppliers tab.</summary>
[EditionFeature(Feature.VendorPurchases)]
public sealed partial class ProductSuppliersTab : UserControl
{
    public ProductSuppliersTab()
    {
        // Must run first: Host only exists once the markup is loaded, and the handler below
        // dereferences it.
        InitializeComponent();
        // The Host binds the whole tab; its DataContext only arrives with it.
        DataContextChanged += (_, _) => Host.DataContext = (DataContext as ProductsViewModel)?.SuppliersTab;
    }

    /// <summary>
    /// Null until the DataContextChanged handler assigns Host.DataContext, or whenever the
    /// DataContext isn't a ProductsViewModel, so every handler goes through Tab?. and does nothing
    /// then.
    /// </summary>
    private ProductSuppliersTabViewModel? Tab => Host.DataContext as ProductSuppliersTabViewModel;

    /// <summary>
    /// The Add button's IsEnabled binds to CanAdd, so this runs only when the view model allows it.
    /// </summary>
    private void OnAdd(object? sender, RoutedEventArgs e) => Tab?.AddChosen();

    /// <summary>Opens or closes the clicked row's agreed-cost history.</summary>
    private async void OnHistory(object? sender, RoutedEventArgs e)
    {
        if (Tab is { } tab && (sender as Control)?.DataContext is ProductSupplierRowViewModel row)
            await tab.ToggleHistoryAsync(row);
    }

    /// <summary>Takes the clicked row off the list.</summary>
    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ProductSupplierRowViewModel row)
            Tab?.Remove(row);
    }

    /// <summary>Adds a delivered-but-not-listed supplier with one tap.</summary>
    private void OnAddMissing(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is DeliveredSupplierItem item)
            Tab?.AddMissing(item);
    }

    // The picker's "New supplier" hands its query over; the host creates a supplier and assigns
    // it. The handler is always subscribed—the tab's edition decides when it exists.
    private void OnNewSupplier(object? sender, System.EventArgs e)
        => Tab?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);
}
