/*
 * Handles the transfers page's input: a key handler registered in the constructor routes shortcuts
 * to the view model, and the click, sort and row handlers forward to it as well. With no document
 * open, keys can start a new transfer or focus the search. With a document open, the sales key
 * bindings save it, submit it, write its note file or back out of it. Async document actions are
 * passed to Observe and are not awaited. Every handler does nothing unless DataContext is a
 * TransfersPageViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Transferências de Stock: the browser and its new/edit document, the keyboard,
/// the consequence prompts and the empty states — all presentation.
/// </summary>
[EditionFeature(Feature.StockTransfers)]
public sealed partial class TransfersPageView : UserControl
{
    public TransfersPageView()
    {
        InitializeComponent();
        // Tunnel routing lets the page see a key before the focused child control does, so
        // shortcuts still fire while a text box has focus, and setting Handled keeps the key from
        // reaching that control.
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// This is null when DataContext is unset or holds another type.
    /// </summary>
    private TransfersPageViewModel? Model => DataContext as TransfersPageViewModel;

    internal static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running, "/_/src/Presentation/Features/Transfers/TransfersPageView.axaml.cs");

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        // Keys pass through untouched while Layer reports a dialog open.
        if (model is null || Layer.IsDialogOpen)
        {
            return;
        }

        var document = model.Document;
        if (document is null)
        {
            // PageNew needs CanCreate and PageFind needs the list showing. Any other key is left
            // unhandled.
            if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageNew, e) && model.CanCreate)
            {
                e.Handled = true;
                model.NewTransfer();
            }
            else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageFind, e) && model.IsListShowing)
            {
                e.Handled = true;
                Search.FocusInput();
            }

            return;
        }

        // Transfer shortcuts reuse the sales key bindings: Checkout saves, Hold submits (both
        // shop-wide keys, read from the map itself), and the page's Print writes the note file.
        if (model.PageKeys.Map.Matches(TalroVia.Application.Sales.SalesCommand.OpenPayment, TalroVia.Presentation.Sales.SalesKeyMap.Chord(e.Key, e.KeyModifiers)))
        {
            e.Handled = true;
            // A new document is saved as a draft, and an existing one saves its changes.
            Observe(document.IsNew ? document.SaveDraftAsync() : document.SaveChangesAsync());
        }
        else if (model.PageKeys.Map.Matches(TalroVia.Application.Sales.SalesCommand.HoldSale, TalroVia.Presentation.Sales.SalesKeyMap.Chord(e.Key, e.KeyModifiers)))
        {
            e.Handled = true;
            Observe(Submit(document));
        }
        else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PagePrint, e))
        {
            e.Handled = true;
            TransferDocumentView.SaveNoteFile(this, document);
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            // Only a bare Escape counts, so Shift+Escape is ignored. A page dialog is closed
            // first, and the document is left only when no dialog is open.
            if (model.IsAnyDialogOpen) model.DismissDialog(); else document.Back();
        }
    }

    // Submits by the document's own verb: send a new one, dispatch, or complete.
    private static System.Threading.Tasks.Task<TalroVia.Domain.Inventory.TransferVerdict?> Submit(TransferDocumentViewModel document)
    {
        // The order decides the verb. CanSaveNew wins over CanDispatch, and CompleteAsync is the
        // fallback even when neither flag is set.
        if (document.CanSaveNew)
        {
            return document.SendNowAsync();
        }

        if (document.CanDispatch)
        {
            return document.DispatchAsync();
        }

        return document.CompleteAsync();
    }

    private void OnNew(object? sender, RoutedEventArgs e) => Model?.NewTransfer();

    private void OnDialogDismiss(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        e.Handled = true;
        // Only the requested direction is used, so any column header sorts by date.
        model.SortByWhen(e.Direction == ListSortDirection.Descending);
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // Invoked items of any other type are ignored.
        if (e.Item is TransferListRowViewModel row)
        {
            model.OpenTransfer(row.Uid);
        }
    }

    private void OnOpenRow(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // A row button's DataContext is its row, and the row's Uid names the transfer to open.
        if (sender is Control { DataContext: TransferListRowViewModel row })
        {
            model.OpenTransfer(row.Uid);
        }
    }
}
