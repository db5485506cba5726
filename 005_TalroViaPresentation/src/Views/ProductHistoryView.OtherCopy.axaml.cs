/*
 * Hands table sort requests and per-row open clicks to the ProductHistoryViewModel in DataContext;
 * with any other DataContext both handlers do nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;
using System.ComponentModel;

namespace TalroVia.Presentation.Views;

// Listblatt: Sortierung (Eingangs-Spalte) und Beleg-Oeffnen reichen an das ViewModel weiter.
public sealed partial class ProductHistoryView : UserControl
{
    public ProductHistoryView() => InitializeComponent();

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (DataContext is not ProductHistoryViewModel vm) return;
        // Marked handled only once a view model is present.
        e.Handled = true;
        // Every direction other than Descending sorts ascending.
        vm.SortByWhen(e.Direction == ListSortDirection.Descending);
    }

    private void OnOpenDocument(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductHistoryViewModel vm) return;
        // The row comes from the clicked control's own DataContext, not the view's.
        if ((sender as Control)?.DataContext is ProductHistoryRowViewModel row)
        {
            vm.OpenDocument(row);
        }
    }
}
