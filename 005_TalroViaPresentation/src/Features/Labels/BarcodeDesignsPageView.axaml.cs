namespace TalroVia.Presentation.Features.Labels;

using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

/// <summary>
/// Label designs. The designs tab is built elsewhere and handed in, and its view model is
/// attached to the page's own.
/// </summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed partial class BarcodeDesignsPageView : UserControl
{
    public BarcodeDesignsPageView(BarcodeDesignsPageViewModel viewModel, Control designs)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(designs);
        InitializeComponent();
        DesignHost.Content = designs;
        DataContext = viewModel;
        viewModel.AttachDesigns(designs.DataContext as DesignsPageViewModel);
    }

    // XAML-preview constructor.
    public BarcodeDesignsPageView() => InitializeComponent();

    private void OnDismissDialog(object? sender, RoutedEventArgs e) =>
        (DataContext as BarcodeDesignsPageViewModel)?.LeaveQuestion.Dismiss();
}
