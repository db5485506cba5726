namespace TalroVia.Presentation.Features.Labels;

using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

/// <summary>
/// Barcode labels & receipts. The print layout is built elsewhere and handed in, and its
/// view model is attached to the page's own.
/// </summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed partial class BarcodeLabelsPageView : UserControl
{
    public BarcodeLabelsPageView(BarcodeLabelsPageViewModel viewModel, Control print)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(print);
        InitializeComponent();

        // The print layout is built outside this page and only placed here; the page never creates
        // its own.
        PrintHost.Content = print;
        // A click on the page's own strip above the layout hands the keyboard to the layout, whose keys the page answers.
        Background = Avalonia.Media.Brushes.Transparent;
        PointerPressed += (_, _) => print.Focus();

        DataContext = viewModel;
        // A print control whose DataContext is not the print tab view model attaches null, leaving
        // the page without a print half.
        viewModel.AttachPrint(print.DataContext as BarcodeLabelsPrintTabViewModel);
    }

    // XAML-preview constructor.
    public BarcodeLabelsPageView() => InitializeComponent();

    private void OnOpenHardware(object sender, RoutedEventArgs e) =>
        (DataContext as BarcodeLabelsPageViewModel)?.OpenHardwareSetup();

    private void OnDismissDialog(object sender, RoutedEventArgs e) =>
        (DataContext as BarcodeLabelsPageViewModel)?.LeaveQuestion.Dismiss();
}
