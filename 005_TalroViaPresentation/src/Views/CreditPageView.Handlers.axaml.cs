/*
 * Wires the credit page's keyboard shortcuts, search box and row buttons to its
 * CreditPageViewModel. Each handler reads the model from DataContext and does nothing when it is
 * missing. Row actions find their row through the clicked control's DataContext. Async model calls
 * are started without awaiting and handed to ViewTasks.Observe. While the reminder dialog is open,
 * the page-level key handler turns Escape and Enter into that dialog's actions.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using DomainFormat = TalroVia.Application.Interchange.TableExportFormat;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Credit)]
public sealed partial class CreditPageView : UserControl
{
    public CreditPageView()
    {
        InitializeComponent();

        // Tunnel routing lets the page see each key before the focused child handles it. That way
        // the find shortcut and the reminder keys work wherever focus sits.
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);

        Search.PropertyChanged += (_, change) =>
        {
            // When the search box becomes empty (null or "") while a search is active, the model's
            // text is reset and the search reruns, so clearing the box restores the full list
            // without committing.
            if (change.Property == SearchField.TextProperty && string.IsNullOrEmpty(change.GetNewValue<string?>()))
            {
                if (DataContext is CreditPageViewModel { IsSearching: true } blanked)
                {
                    blanked.SearchText = string.Empty;
                    Observe(blanked.SearchAsync());
                }
            }
        };
    }

    /// <summary>
    /// This is null whenever DataContext is not a CreditPageViewModel, and every handler then
    /// returns without acting.
    /// </summary>
    private CreditPageViewModel? Model => DataContext as CreditPageViewModel;

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        CreditPageViewModel? model = Model;
        if (model is null)
        {
            return;
        }

        // The find shortcut only moves focus to the search box when no dialog is open; otherwise
        // the key passes on unhandled.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }

        // Escape on a reminder dialog is its Cancel, as the button's tip names it.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && model.IsRemindOpen)
        {
            e.Handled = true;
            model.CancelRemind();
            return;
        }

        // Enter on a reminder dialog means "open WhatsApp" — but a focused button owns
        // Enter itself (it activates that button), so only step in when focus is not
        // on or inside a button.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && model.IsRemindOpen)
        {
            Visual? source = e.Source as Visual;
            // Passing true makes the search include the source itself, so focus on a Button or on
            // anything inside one counts. A source that is not a Visual is treated as not on a
            // button.
            if (source is null || source.FindAncestorOfType<Button>(true) is null)
            {
                e.Handled = true;
                Observe(model.OpenWhatsAppAsync());
            }
        }
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SearchAsync());
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is CreditRowViewModel row)
        {
            model.OpenAccount(row);
        }
    }

    private void OnOpenAccount(object? sender, RoutedEventArgs e)
    {
        // Row buttons carry their row as DataContext. RowOf yields null for any other sender, and
        // the click is then ignored.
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

    private void OnRemindCancel(object? sender, RoutedEventArgs e) => Model?.CancelRemind();

    private void OnSavePdf(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // The model produces the PDF bytes and calls back. The callback passes those finished
            // bytes to RecordFiles.SaveProducedAsync as an already-completed producer, along with
            // the model's file stem and format name.
            Observe(model.SavePdfAsync((bytes, token) => RecordFiles.SaveProducedAsync(
                this, DomainFormat.Pdf, model.PdfFileStem, model.PdfFormatName, _ => Task.FromResult(bytes), token)));
        }
    }

    private void OnPrintReceipt(object? sender, RoutedEventArgs e) => Model?.PrintReceipt();

    // Resolve the row a control was stamped with.
    private static CreditRowViewModel? RowOf(object? sender) =>
        (sender as Control)?.DataContext as CreditRowViewModel;

    /// <summary>
    /// Handlers cannot await, so each started task goes to ViewTasks.Observe instead of being
    /// dropped.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
