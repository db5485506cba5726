using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductHistoryView : UserControl
{
    public ProductHistoryView()
    {
        InitializeComponent();
    }

    /// <summary>The history table raises Sort-requested for a date (When)
    /// column click; the handler handles it (ListSortDirection.Descending
    /// = reverse) and hands it to the view model, which re-sorts and
    /// regroups the list.</summary>
    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (DataContext is not ProductHistoryViewModel viewModel)
            return;

        // Marked handled only once a view model is present, so without one the table keeps its
        // default sort handling.
        e.Handled = true;
        // Descending is passed as true, so the view model receives a reverse flag rather than the
        // enum.
        viewModel.SortByWhen(e.Direction == ListSortDirection.Descending);
    }

    /// <summary>The inline view action on a history line — resolve the
    /// row from the control's DataContext and open the document for
    /// review.</summary>
    private void OnOpenDocument(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductHistoryViewModel viewModel)
            return;
        // The row comes from the clicked control's own DataContext, since each line's button
        // inherits its row rather than the view's model.
        if ((sender as Control)?.DataContext is not ProductHistoryRowViewModel row)
            return;

        viewModel.OpenDocument(row);
    }
}
