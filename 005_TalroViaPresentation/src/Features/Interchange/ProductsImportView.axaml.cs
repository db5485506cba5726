using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>The product import page: the import wizard with its recent imports, the import history tab and the leave question.</summary>
[EditionFeature(Feature.FullCatalog)]
public sealed partial class ProductsImportView : UserControl
{
    /// <summary>The width the history pane is laid out at before it is first shown.</summary>
    private const double HistoryWarmWidth = 1100;

    /// <summary>The height the history pane is laid out at before it is first shown.</summary>
    private const double HistoryWarmHeight = 720;

    /// <summary>Initialises the view.</summary>
    public ProductsImportView() => InitializeComponent();

    /// <summary>
    /// Lays the history pane out unseen ahead of its first opening, so the tab shows at once; nothing to do without a
    /// history or while the history tab is already in force.
    /// </summary>
    public void PrepareHistory()
    {
        var records = Model?.Records;
        // Nothing is laid out while the history tab is in force, because the pane is then already
        // shown.
        if (Model is not { } model || records is null || model.IsHistoryTab
            || this.FindControl<DeferredContent>("HistoryHost") is not { } host)
        {
            return;
        }

        // The history decides whether warming is needed; when it declines there is nothing to end.
        if (!records.BeginWarm())
        {
            return;
        }

        try
        {
            // Laid out at a fixed 1100 by 720, since the pane has no real size before it is first
            // shown.
            host.LayOutUnseen(new Avalonia.Size(HistoryWarmWidth, HistoryWarmHeight));
        }
        finally
        {
            // Ends the warm even if the layout throws, so the history is never left in its warming
            // state.
            records.EndWarm();
        }
    }

    /// <summary>The page model behind this view.</summary>
    private ProductsImportPageViewModel? Model => DataContext as ProductsImportPageViewModel;

    /// <summary>Escape stops a running picture step or asks to leave; Enter completes the outcome step. Bare keys only, and not while the leave question is open.</summary>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Keys already handled, keys with modifiers, and keys while the leave question is open are
        // left to others.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None || Model is not { Flow.IsLeaveOpen: false } model)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // A running picture step is stopped first; only when none runs does Escape ask to
            // leave, and the key is consumed only if one of them acted.
            if (model.Flow.StopPictureRun() || model.Flow.RequestLeave())
            {
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter && model.Flow.CompleteOutcomeFromKey())
        {
            e.Handled = true;
        }
    }

    /// <summary>Dismisses the leave question: nothing is released, the wizard resumes where it is.</summary>
    private void OnDismissLeave(object? sender, RoutedEventArgs e) => Model?.Flow.LeaveQuestion.Dismiss();

    /// <summary>The recent-imports order toggle.</summary>
    private void OnRecentWhenClicked(object? sender, RoutedEventArgs e) => Model?.ToggleRecentOrder();

    /// <summary>The landing's pick-a-file button: opens the native picker and delivers the pick back.</summary>
    private void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // The pick runs without being awaited here; Observe is handed the task instead.
            ImportStepsView.Observe(ProductImportFiles.ChooseAsync(this, model.Flow));
        }
    }

    /// <summary>Saves the workbook template through the save picker.</summary>
    private void OnDownloadWorkbook(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            ImportStepsView.Observe(model.Flow.DownloadWorkbookAsync());
        }
    }

    /// <summary>Saves the CSV template through the save picker.</summary>
    private void OnDownloadCsv(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            ImportStepsView.Observe(model.Flow.DownloadCsvTemplateAsync());
        }
    }
}
