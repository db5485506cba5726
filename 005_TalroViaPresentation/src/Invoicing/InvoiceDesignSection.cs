using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// Invoice Design section of the invoice settings page. A <c>Templates</c> card whose tile list (one tile per
/// registered layout) is both the layout selector and the live preview, bound to
/// <see cref="InvoiceDesignPageViewModel"/>. The section header carries a <b>Compare before / after</b> action
/// that toggles the view model's compare mode.
/// </summary>
[EditionFeature(Feature.Design)]
public sealed partial class InvoiceDesignSection : UserControl
{
    /// <summary>Parameterless constructor that loads the axaml layout.</summary>
    public InvoiceDesignSection() => InitializeComponent();

    /// <summary>
    /// Factory-used constructor: builds the control with the design view model already bound as its DataContext.
    /// </summary>
    public InvoiceDesignSection(InvoiceDesignPageViewModel viewModel)
        : this()
    {
        // A null view model is rejected here so the compiled bindings never start against a
        // missing context.
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    /// <summary>
    /// The XAML Click handler reaches the view model through DataContext; when the control was
    /// built with the parameterless constructor and no context was set, the click does nothing.
    /// </summary>
    private void OnCompare(object? sender, RoutedEventArgs e) =>
        (DataContext as InvoiceDesignPageViewModel)?.ToggleCompare();
}
