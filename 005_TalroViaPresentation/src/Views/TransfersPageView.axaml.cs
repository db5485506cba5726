using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Transfers page: the search, the list, the empty states for a first transfer and for a single location, and the open transfer document.</summary>
[EditionFeature(Feature.Transfers)]
public sealed partial class TransfersPageView : UserControl
{
    private TransfersPageViewModel? Model => DataContext as TransfersPageViewModel;

    /// <summary>Hands an action's task to the shared observer so nothing that escapes goes unnoticed.</summary>
    internal static void Observe(Task running) => ViewTasks.Observe(running);

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        // No shortcut while a dialog is open.
        if (model is null || Layer.IsDialogOpen)
            return;

        // With no open transfer only create and search apply; every other shortcut below needs a
        // document.
        var document = model.Document;
        if (document is null)
        {
            // No transfer open: a new transfer or the search.
            if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanCreate)
            {
                e.Handled = true;
                model.NewTransfer();
            }
            else if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.IsListShowing)
            {
                e.Handled = true;
                Search.FocusInput();
            }
            return;
        }

        // Inside a transfer: save (or save a draft), submit it, save its note as a file, go back.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            // A transfer never saved yet is stored as a draft, while an existing one has its
            // changes saved; both tasks go to the observer so failures surface.
            Observe(document.IsNew ? document.SaveDraftAsync() : document.SaveChangesAsync());
        }
        else if (model.PageKeys.Matches(SalesCommand.SubmitDocument, e))
        {
            e.Handled = true;
            // The shortcut ignores the verdict; only a fault in the task reaches the observer.
            Observe(Submit(document));
        }
        else if (model.PageKeys.Matches(SalesCommand.SaveNoteFile, e))
        {
            e.Handled = true;
            TransferDocumentView.SaveNoteFile(this, document);
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            document.Back();
        }
    }

    /// <summary>Submits the open transfer: a new one is sent now, one that can be dispatched is dispatched, otherwise it is completed.</summary>
    private static Task<TransferVerdict?> Submit(TransferDocumentViewModel document)
        => document.CanSaveNew ? document.SendNowAsync()
            : document.CanDispatch ? document.DispatchAsync()
            : document.CompleteAsync();

    private void OnNew(object? sender, RoutedEventArgs e) => Model?.NewTransfer();

    private void OnDialogDismiss(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        // Without a model the event is left unhandled, so the table can apply its own sort.
        if (Model is null) return;
        e.Handled = true;
        // Every sort request orders by time; only the direction is taken from the table.
        Model.SortByWhen(e.Direction == ListSortDirection.Descending);
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is null) return;
        if (e.Item is TransferListRowViewModel row) Model.OpenTransfer(row.Uid);
    }

    private void OnOpenRow(object? sender, RoutedEventArgs e)
    {
        if (Model is null) return;
        // The button's row comes from its data context, since the routed event carries no item.
        if ((sender as Control)?.DataContext is TransferListRowViewModel row) Model.OpenTransfer(row.Uid);
    }
}
