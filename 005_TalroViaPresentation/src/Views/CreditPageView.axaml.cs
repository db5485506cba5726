/*
 * Code-behind for the credit page. Each handler reads the CreditPageViewModel from DataContext at
 * the moment of the event and forwards the event to it, doing nothing when no such model is bound.
 * Row-level buttons find their row through the clicked control's own DataContext. Asynchronous
 * model calls are passed to Observe instead of being awaited, so the handlers can stay void.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Application.Interchange;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Represents the TalroVia credit page view component.
/// </summary>
[EditionFeature(Feature.Credit)]
public sealed partial class CreditPageView : UserControl
{
    /// <summary>
    /// This is recomputed on every access, so a handler always sees the current DataContext. It is
    /// null when DataContext is unset or is some other type.
    /// </summary>
    private CreditPageViewModel? Model => DataContext as CreditPageViewModel;

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // The search task is not awaited here; Observe receives it, so this void handler does
            // not wait for the search to finish.
            Observe(model.SearchAsync());
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        Model?.Dismiss();
    }

    /// <summary>
    /// The table reports the invoked item, and only CreditRowViewModel items open an account; any
    /// other item is ignored.
    /// </summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is CreditRowViewModel row)
        {
            model.OpenAccount(row);
        }
    }

    private void OnOpenAccount(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            model.OpenAccount(row);
        }
    }

    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            Observe(model.ReceiveFromAsync(row));
        }
    }

    private void OnRefund(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            Observe(model.RefundFromAsync(row));
        }
    }

    private void OnEditLimit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            Observe(model.EditLimitAsync(row));
        }
    }

    private void OnRemind(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            model.Remind(row);
        }
    }

    private void OnRemindOpen(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.OpenWhatsAppAsync());
        }
    }

    private void OnRemindCancel(object? sender, RoutedEventArgs e)
    {
        Model?.CancelRemind();
    }

    // The model produces the statement; writing it to a file is left to RecordFiles.
    private void OnSavePdf(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // SavePdfAsync is given a callback that receives the produced bytes and a token. The
            // callback wraps the bytes in an already-completed task, so SaveProducedAsync can ask
            // for the content and get it back without any further work.
            Observe(model.SavePdfAsync((bytes, token) => RecordFiles.SaveProducedAsync(
                this, TableExportFormat.Pdf, model.PdfFileStem, model.PdfFormatName,
                _ => Task.FromResult(bytes), token)));
        }
    }

    private void OnPrintReceipt(object? sender, RoutedEventArgs e)
    {
        Model?.PrintReceipt();
    }

    /// <summary>
    /// Buttons inside a row template inherit that row as their DataContext. This returns null when
    /// the sender is not a Control or its DataContext is not a CreditRowViewModel.
    /// </summary>
    private static CreditRowViewModel? RowOf(object? sender)
    {
        return (sender as Control)?.DataContext as CreditRowViewModel;
    }

    // A cleared search box shows everything again.
    private void OnSearchTextChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        // The search is re-run only when the Text property becomes null or empty while the model
        // reports an active search. Without the IsSearching check, emptying the box would start a
        // search even when none is running. A null value is stored as string.Empty before
        // SearchAsync is called.
        if (change.Property == SearchField.TextProperty
            && string.IsNullOrEmpty(change.GetNewValue<string>())
            && DataContext is CreditPageViewModel model
            && model.IsSearching)
        {
            model.SearchText = string.Empty;
            Observe(model.SearchAsync());
        }
    }

    /// <summary>
    /// This is the single point where the handlers' unawaited tasks reach ViewTasks.Observe.
    /// </summary>
    private static void Observe(Task running)
    {
        ViewTasks.Observe(running);
    }
}
