using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

// The customer's purchase history as one page: a tab strip of streams, the
// date range that applies to all of them, and one search box.
public sealed partial class CustomerHistoryView : UserControl
{
    private readonly CustomerHistoryViewModel model;
    private bool focusWanted;

    /// <summary>
    /// Shows the history the customers page opened, seating each tab's own panel once.
    /// </summary>
    public CustomerHistoryView(CustomerHistoryViewModel model)
    {
        this.model = model;
        InitializeComponent();
        DataContext = model;
        model.PropertyChanged += OnModelPropertyChanged;
        AddBoughtFromPanel();
        AddDevicesPanel();
    }

    public CustomerHistoryViewModel Model => model;

    public void FocusSearch() => SearchBox.FocusInput();

    /// <summary>
    /// Not awaited; the task goes to the observer.
    /// </summary>
    public void Refresh() =>
        ViewTasks.Observe(model.RefreshAsync(), "/_/src/Presentation/Views/CustomerHistoryView.axaml.cs");

    // A panel detached by the loading state has no visual to focus, so the
    // move waits until the tabs are shown.
    public void FocusWhenReady()
    {
        if (model.ShowsTabs)
        {
            // Posted rather than called so focus lands after any pending layout of the tab
            // content.
            Dispatcher.UIThread.Post(() => SearchBox.FocusInput(), DispatcherPriority.Background);
            return;
        }
        // Remembered until the model reports ShowsTabs through a property change.
        focusWanted = true;
    }

    // Seats the Bought tab's panel once the tab exists.
    private void AddBoughtFromPanel()
    {
        if (model.BoughtTab is not { } tab)
            return;
        // Without a tab the slot keeps its current content.
        BoughtSlot.Content = new CustomerHistoryBoughtPanel { DataContext = tab };
    }

    // Seats the Devices tab's panel once the tab exists.
    private void AddDevicesPanel()
    {
        if (model.DevicesTab is not { } tab)
            return;
        DevicesSlot.Content = new CustomerHistoryDevicesPanel { DataContext = tab };
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        model.Back();
    }

    private void OnStatement(object? sender, RoutedEventArgs e)
    {
        model.SeeStatement();
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        model.SearchNow();
    }

    // Clicking a document expands it into the lines it contained. The tab is
    // read from the grid that raised the press.
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is not CustomerHistoryRow { IsDocument: true, IsExpandable: true } row)
            return;
        // The tab comes from the sender's data context, so each grid expands rows of its own
        // stream.
        if ((sender as Control)?.DataContext is not CustomerHistoryTab tab)
            return;
        ViewTasks.Observe(tab.ToggleAsync(row), "/_/src/Presentation/Views/CustomerHistoryView.axaml.cs");
    }

    // The search key reaches back into the field, the refresh key re-reads
    // the range, and Escape without modifiers returns to the customer's page.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Search is checked before Refresh, so a gesture matching both only focuses the search.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            SearchBox.FocusInput();
            e.Handled = true;
        }
        else if (model.PageKeys.Matches(SalesCommand.PageRefresh, e))
        {
            ViewTasks.Observe(model.RefreshAsync(), "/_/src/Presentation/Views/CustomerHistoryView.axaml.cs");
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            model.Back();
            e.Handled = true;
        }
    }

    private void FocusSearchBox() => SearchBox.FocusInput();

    // Carries out a focus request that arrived before the tabs were shown.
    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (focusWanted && model.ShowsTabs)
        {
            focusWanted = false;
            // Posting at Background priority lets the newly shown tabs finish layout before the
            // search box takes focus; the flag is cleared first so a later property change cannot
            // focus again.
            Dispatcher.UIThread.Post(FocusSearchBox, DispatcherPriority.Background);
        }
    }
}
