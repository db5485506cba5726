/*
 * Code-behind for a dialog whose buttons forward to the Distribute part of the ProductsViewModel
 * found in the DataContext. Save and adjust-rest-out start asynchronous work that is handed to
 * ProductsPageView.Observe, while close runs synchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Overlay-Form "Stück verteilen". Code-behind dünn: Properties/Listen
/// bindet die View am DistributeStockViewModel, die Buttons führen die
/// Modellseite aus. Edition-Marker: Variant-Bundle.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed partial class DistributeStockDialog : UserControl
{
    public DistributeStockDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is missing or not a ProductsViewModel, so every handler then does
    /// nothing.
    /// </summary>
    private ProductsViewModel? Model => DataContext as ProductsViewModel;

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var d = Model?.Distribute;
        if (d is not null)
        {
            // The handler does not await the task; it passes it to Observe.
            ProductsPageView.Observe(d.SaveAsync());
        }
    }

    private void OnAdjustRestOut(object? sender, RoutedEventArgs e)
    {
        var d = Model?.Distribute;
        if (d is not null)
        {
            ProductsPageView.Observe(d.AdjustRestOutAsync());
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        // Also does nothing when Distribute is null.
        Model?.Distribute?.Close();
    }
}
