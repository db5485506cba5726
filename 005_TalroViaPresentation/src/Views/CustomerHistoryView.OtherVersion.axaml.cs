using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Customer History page: one customer's documents across the page's tabs,
/// with a shared period/search row and expandable document rows.
/// </summary>
public sealed partial class CustomerHistoryView : UserControl
{
    private readonly CustomerHistoryViewModel model;

    /// <summary>Set by the open-time focus nudge: consumed once, as soon as the
    /// page's tabs are shown.</summary>
    private bool focusWanted;

    /// <summary>
    /// Opens on a customer the caller has already picked and starts the page's
    /// first load.
    /// </summary>
    public CustomerHistoryView(CustomerIdentity customer, bool callerPicked, NavigationController navigation)
    {
        model = new CustomerHistoryViewModel(customer, callerPicked, navigation, new NativeListExport());

        InitializeComponent();
        DataContext = model;
        // Subscribed before the first load starts, so a change to ShowsTabs made during that load
        // still reaches ModelChanged.
        model.PropertyChanged += ModelChanged;

        // The open-time load never waits for whoever navigated here.
        ViewTasks.Observe(model.LoadAsync());
    }

    /// <summary>The view model, so the shell that navigated here can inspect
    /// the loaded period after the page has already opened.</summary>
    public CustomerHistoryViewModel Model => model;

    /// <summary>Moves keyboard focus into the search box without the pointer
    /// visiting it.</summary>
    public void FocusSearch()
    {
        SearchBox.FocusInput();
    }

    /// <summary>Re-queries the loaded customer.</summary>
    public void Refresh()
    {
        ViewTasks.Observe(model.RefreshAsync());
    }

    /// <summary>Lands focus in the search box once the tabs are shown — right
    /// away when they already are, otherwise after they appear.</summary>
    public void FocusWhenReady()
    {
        if (model.ShowsTabs)
        {
            // Background priority runs after pending layout and rendering, so the box is in place
            // when it takes focus.
            Dispatcher.UIThread.Post(() => SearchBox.FocusInput(), DispatcherPriority.Background);
            return;
        }

        // Consumed by ModelChanged; calling this again before the tabs appear only re-sets the
        // same flag and queues nothing extra.
        focusWanted = true;
    }

    /// <summary>Places the Bought tab's own panel in its slot.</summary>
    private void AddBoughtFromPanel()
    {
        CustomerHistoryTab? purchases = model.BoughtTab;
        // With no Bought tab the slot keeps whatever content it had.
        if (purchases is not null)
        {
            BoughtSlot.Content = new CustomerHistoryBoughtPanel { DataContext = purchases };
        }
    }

    /// <summary>Places the Devices tab's own panel in its slot, same recipe as
    /// Bought From.</summary>
    private void AddDevicesPanel()
    {
        CustomerHistoryTab? devices = model.DevicesTab;
        if (devices is not null)
        {
            DevicesSlot.Content = new CustomerHistoryDevicesPanel { DataContext = devices };
        }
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

    /// <summary>Row click: an expandable document row toggles its expander;
    /// otherwise it is just selected.</summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Rows that are not expandable documents, or a sender without a tab context, fall through
        // and nothing is toggled.
        if (e.Item is CustomerHistoryRow row
            && row.IsDocument
            && row.IsExpandable
            && sender is Control { DataContext: CustomerHistoryTab tab })
        {
            ViewTasks.Observe(tab.ToggleAsync(row));
        }
    }

    /// <summary>The buttons on the document rows; marks the event handled only
    /// when a row's button was pressed while a tab is active. A link-styled
    /// button opens the row's document, any other toggles its expander.</summary>
    private void OnRowButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Button { Tag: CustomerHistoryRow row } button
            && model.ActiveTab is { } tab)
        {
            // Marked handled before choosing the action, so both opening and toggling stop the
            // click from bubbling further.
            e.Handled = true;
            if (button.Classes.Contains("link"))
            {
                tab.Open(row);
                return;
            }

            ViewTasks.Observe(tab.ToggleAsync(row));
        }
    }

    /// <summary>The page's search key → search box; its refresh key → refresh;
    /// a plain Enter goes back.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            FocusSearch();
            e.Handled = true;
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageRefresh, e))
        {
            Refresh();
            e.Handled = true;
            return;
        }

        // Checked after the page keys, so a page key bound to Enter wins; any modifier, such as
        // Shift+Enter, does not go back.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            model.Back();
            e.Handled = true;
        }
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (focusWanted && model.ShowsTabs)
        {
            // Landing focus into the history tabs happens once, after they are
            // shown, and only when nothing inside the page holds focus yet.
            focusWanted = false;
            Dispatcher.UIThread.Post(() =>
            {
                // Checked when the posted callback runs, not when it is queued, because focus may
                // have moved into the page in between.
                if (!IsKeyboardFocusWithin)
                {
                    SearchBox.FocusInput();
                }
            }, DispatcherPriority.Background);
        }
    }
}
