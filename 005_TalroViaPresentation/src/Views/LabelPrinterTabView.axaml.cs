/*
 * Avalonia view code-behind that takes its view model as DataContext and forwards button clicks to
 * it, skipping them when DataContext is not that type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.LabelPrinting)]
public sealed partial class LabelPrinterTabView : UserControl
{
    public LabelPrinterTabView(LabelPrinterTabViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
    }

    public LabelPrinterTabView()
    {
        InitializeComponent();
    }

    private LabelPrinterTabViewModel? Model => DataContext as LabelPrinterTabViewModel;

    private void OnAddPrinter(object? sender, RoutedEventArgs e)
    {
        Model?.AddPrinter();
    }

    private async void OnTestLabel(object? sender, RoutedEventArgs e)
    {
        // Reading Model once keeps the null check and the call on the same instance.
        var model = Model;
        if (model != null)
        {
            // No cancellation token is passed, and ConfigureAwait(true) resumes on the UI context.
            await model.TestAsync(default).ConfigureAwait(true);
        }
    }
}
