using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.Inventory)]
public sealed partial class ProductsImportView : UserControl
{
    // Off screen size used to spend the history page's cold work behind the splash
    private const double HistoryWarmWidth = 1100;
    private const double HistoryWarmHeight = 720;

    public ProductsImportView(ProductsImportPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;

        viewModel.Flow.AttachFiles(new ProductImportFiles.PlatformFiles(this, viewModel.Flow.Words));

        AddHandler(InputElement.KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);

        if (viewModel.HasTabs)
        {
            PopoverLayer.SchedulePrepare(PrepareHistory);
        }
    }

    // Called after the splash closes so the history page opens ready, content above the fold
    public void PrepareHistory()
    {
        // Nothing to warm when the history tab is already showing, or when there are no records or
        // host.
        if (Model is not { Records: { } records } vm
            || vm.IsHistoryTab
            || this.FindControl<DeferredContent>("HistoryHost") is not { } host)
        {
            return;
        }

        // One warm episode, and never over the live tab: an idle slot can still be running when the user switched to the history tab
        if (!records.BeginWarm())
        {
            return;
        }

        try
        {
            host.LayOutUnseen(new Size(HistoryWarmWidth, HistoryWarmHeight));
        }
        finally
        {
            // Runs even when layout throws, so a failed warm never blocks later episodes.
            records.EndWarm();
        }
    }

    /// <summary>
    /// DataContext stays unset here, so Model is null and every handler returns without acting.
    /// </summary>
    public ProductsImportView()
    {
        InitializeComponent();
    }

    private ProductsImportPageViewModel? Model => DataContext as ProductsImportPageViewModel;

    // Escape on the page first stops a running picture run, then asks to go back; Enter completes the outcome
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // While the leave question is open, Escape and Enter are left to the dialog; keys already
        // handled below this view or pressed with a modifier are ignored too.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None || Model is not { } vm || vm.Flow.IsLeaveOpen)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Order matters: a running picture run is stopped first, and leaving is only requested
            // when there was nothing to stop, so one Escape never does both.
            if (vm.Flow.StopPictureRun() || vm.Flow.RequestLeave())
            {
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter && vm.Flow.CompleteOutcomeFromKey())
        {
            e.Handled = true;
        }
    }

    private void OnDismissLeave(object? sender, RoutedEventArgs e) => Model?.Flow.LeaveQuestion.Dismiss();

    private void OnRecentWhenClicked(object? sender, RoutedEventArgs e) => Model?.ToggleRecentOrder();

    private void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm)
        {
            ImportStepsView.Observe(ProductImportFiles.ChooseAsync(this, vm.Flow));
        }
    }

    private void OnDownloadWorkbook(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm)
        {
            ImportStepsView.Observe(vm.Flow.DownloadWorkbookAsync());
        }
    }

    private void OnDownloadCsv(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm)
        {
            ImportStepsView.Observe(vm.Flow.DownloadCsvTemplateAsync());
        }
    }
}
