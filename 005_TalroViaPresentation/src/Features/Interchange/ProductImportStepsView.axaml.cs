/*
 * Code-behind for the product import wizard steps. It follows whichever ProductImportFlowViewModel
 * is its DataContext and listens for changes to it. While the match step is shown and more match
 * rows remain, it keeps asking for more rows on the UI dispatcher at background priority. Button
 * handlers forward to the view model, and each asynchronous call is passed to
 * ImportStepsView.Observe.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.ProductInterchange)]
public sealed partial class ProductImportStepsView : UserControl
{
    /// <summary>
    /// The model whose PropertyChanged is currently subscribed. It is kept so the handler can be
    /// detached from the old context, so a replaced model stops calling into this view.
    /// </summary>
    private ProductImportFlowViewModel? watched;
    /// <summary>
    /// True while a pump post is queued, so a burst of change notifications queues at most one
    /// post.
    /// </summary>
    private bool pumping;

    public ProductImportStepsView()
    {
        InitializeComponent();
        // The handler detaches from the previous model before attaching to the new one, so each
        // view holds at most one subscription. Switching from model A to B detaches A, and a null
        // or other-typed context leaves none.
        DataContextChanged += (_, _) =>
        {
            if (watched is not null) watched.PropertyChanged -= OnModelChanged;
            watched = Model;
            if (watched is not null) watched.PropertyChanged += OnModelChanged;
        };
    }

    private ProductImportFlowViewModel? Model => DataContext as ProductImportFlowViewModel;

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties can start or resume pumping.
        if (e.PropertyName is nameof(ProductImportFlowViewModel.HasMoreMatchRows)
            or nameof(ProductImportFlowViewModel.ShowMatch))
            PumpMatchRows();
    }

    // Background priority, and re-checked when the post runs: the step may be
    // left, or the rows run out, before it is handled.
    private void PumpMatchRows()
    {
        if (pumping || watched is not { ShowMatch: true, HasMoreMatchRows: true }) return;
        pumping = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the re-check. If ShowMoreMatchRows raises a
            // HasMoreMatchRows change, that notification can then queue the next round.
            pumping = false;
            if (watched is { ShowMatch: true, HasMoreMatchRows: true } flow)
                flow.ShowMoreMatchRows();
        }, DispatcherPriority.Background);
    }

    private void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow)
            ImportStepsView.Observe(ProductImportFiles.ChooseAsync(this, flow));
    }

    private void OnLeaveWizard(object? sender, RoutedEventArgs e) => Model?.RequestLeave();
    private void OnToggleWarnings(object? sender, RoutedEventArgs e) => Model?.ToggleWarnings();
    private void OnDownloadProblemRows(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow) ImportStepsView.Observe(flow.DownloadProblemRowsAsync());
    }
    private void OnSavePictureList(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow) ImportStepsView.Observe(flow.SavePictureListAsync());
    }
    private void OnCancelImport(object? sender, RoutedEventArgs e) => Model?.CancelImport();
    private void OnOutcomePrimary(object? sender, RoutedEventArgs e) => Model?.AcceptOutcome();
    private void OnOutcomeSecondary(object? sender, RoutedEventArgs e)
    {
        // The secondary outcome button downloads the added items when there is a picture result.
        // Otherwise it acts as "import another".
        if (Model is not { } flow) return;
        if (flow.HasPictureResult) ImportStepsView.Observe(flow.DownloadAddedAsync());
        else OnImportAnother(sender, e);
    }
    private void OnImportAnother(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } flow) return;
        // The current outcome is completed before the next file is chosen.
        flow.CompleteOutcome();
        ImportStepsView.Observe(ProductImportFiles.ChooseAsync(this, flow));
    }
    private void OnDoneImport(object? sender, RoutedEventArgs e) => Model?.CompleteOutcome();
    private void OnDownloadSubstitutions(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow) ImportStepsView.Observe(flow.DownloadSubstitutionsAsync());
    }
    private void OnDownloadOutcomeRows(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow) ImportStepsView.Observe(flow.DownloadOutcomeRowsAsync());
    }
    private void OnOpenIncomplete(object? sender, RoutedEventArgs e) => Model?.OpenIncomplete();
    private void OnShowRecordProducts(object? sender, RoutedEventArgs e) => Model?.ShowRecordProducts();
    private void OnEditRecordInBulk(object? sender, RoutedEventArgs e) => Model?.EditRecordInBulk();
    private void OnPrintRecordLabels(object? sender, RoutedEventArgs e)
    {
        if (Model is { } flow) ImportStepsView.Observe(flow.PrintRecordLabelsAsync());
    }
}
