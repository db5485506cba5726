/*
 * Code-behind for a returns history page that forwards table row invocations, sort requests and
 * button clicks to its view model. On detach it unhooks its event handlers and disposes both
 * models.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ReturnsHistoryView : UserControl, IPageViewLifecycle
{
    /// <summary>The page's view model: the one it was opened on, else whatever the page is bound to.</summary>
    private ReturnsHistoryViewModel ViewModel => DataContext as ReturnsHistoryViewModel ?? model;

    private void OnRow(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is ReturnRowViewModel row)
        {
            opener = row;
            // The open call is not awaited, so the handler returns while the return is still
            // loading.
            _ = ViewModel.OpenAsync(row.Uid);
        }
    }

    private void OnSort(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        ViewModel.SortBy(e.MemberPath, e.Direction);
        // Marking the request handled tells the table that the view model has already applied the
        // sort.
        e.Handled = true;
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        ViewModel.ClearAll();
    }

    private void OnClearNumber(object? sender, RoutedEventArgs e)
    {
        ViewModel.Number = string.Empty;
    }

    private void OnRefresh(object? sender, RoutedEventArgs e)
    {
        // The reload is started without awaiting, like the open call.
        _ = ViewModel.LoadAsync();
    }

    private void OnCancelRead(object? sender, RoutedEventArgs e)
    {
        ViewModel.CancelRead();
    }

    private void OnCancelExport(object? sender, RoutedEventArgs e)
    {
        ViewModel.CancelExport();
    }

    private void DetachedChanged(object? sender, VisualTreeAttachmentEventArgs e)
    {
        detached = true;
        // Handlers are removed before the models are disposed.
        ViewModel.PropertyChanged -= OnChanged;
        ViewModel.InvoiceReady -= OnPdf;
        if (linkedModel != null)
        {
            linkedModel.PropertyChanged -= OnLinkedChanged;
        }
        linkedModel?.Dispose();
        // This disposes whichever model the ViewModel property resolves to at detach time.
        ViewModel.Dispose();
    }
}
