using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// Invoice-design compare page: shows the standard and the compact layout
/// side by side, each rendered from its own JPEG preview, and lets the user
/// pick one of them or go back.
/// </summary>
[Core.Editions.EditionFeature(Core.Editions.Feature.ReceiptDesign)]
public sealed partial class InvoiceDesignCompareView : UserControl
{
    // Convenience ctor: the host supplies the page view model.
    public InvoiceDesignCompareView(InvoiceDesignPageViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    public InvoiceDesignCompareView()
    {
        // InitializeComponent must run before DataContext is assigned, so the compiled bindings
        // exist when the view model arrives; the view-model ctor chains here for that reason.
        InitializeComponent();
    }

    /// <summary>
    /// Null until the host sets DataContext, so each handler uses ?. and a click before then does
    /// nothing.
    /// </summary>
    private InvoiceDesignPageViewModel? Model =>
        DataContext as InvoiceDesignPageViewModel;

    /// <summary>
    /// Back leaves the compare page by toggling the compare mode off.
    /// </summary>
    private void OnBack(object? sender, RoutedEventArgs e) => Model?.ToggleCompare();

    private void OnChooseStandard(object? sender, RoutedEventArgs e) =>
        Model?.ChooseFromCompare(compact: false);

    private void OnChooseCompact(object? sender, RoutedEventArgs e) =>
        Model?.ChooseFromCompare(compact: true);
}
