/*
 * Code-behind for the alert page that turns clicks, toggles, tile presses and a key chord into
 * calls on the page's view model, and holds no state of its own. Each handler first checks that
 * DataContext is an AlertCentrePageViewModel and does nothing otherwise. Card handlers also take
 * the card from the sender's own DataContext, which is the AlertCardViewModel of the card holding
 * the button. Async handlers are async void event handlers that await with ConfigureAwait(true),
 * so their continuations resume on the UI thread.
 */
using System.ComponentModel;
using Avalonia.Controls;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Alert Centre page: one card per alert, a severity filter, and a History tab with a searchable,
/// sortable table of past alerts. The work is the page's <see cref="AlertCentrePageViewModel"/>; this file
/// only turns clicks and keys into its commands.
/// </summary>
[EditionFeature(Feature.CoreSales)]
public sealed partial class AlertCentrePageView : UserControl
{
    public AlertCentrePageView()
    {
        InitializeComponent();
    }

    // On the History tab, the page's matching key chord moves focus into the history search box.
    private void OnPageKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // A page that is not effectively visible ignores the chord, and keys that do not match
        // fall through unhandled to other handlers.
        if (!IsEffectivelyVisible ||
            DataContext is not AlertCentrePageViewModel vm ||
            !vm.IsHistoryTab ||
            !vm.PageKeys.Matches(SalesCommand.Show, e))
            return;

        // Marking the chord handled stops it from reaching other key handlers once focus has moved
        // to the search box.
        e.Handled = true;
        HistoryBar.FocusSearch();
    }

    private async void OnCheckAll(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
            await vm.CheckAgainAsync().ConfigureAwait(true);
    }

    private async void OnRetry(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Retry makes the same page-wide call as OnCheckAll, with no card argument, so it rechecks
        // everything rather than one card.
        if (DataContext is AlertCentrePageViewModel vm)
            await vm.CheckAgainAsync().ConfigureAwait(true);
    }

    private async void OnRetryHistory(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
            await vm.RetryHistoryAsync().ConfigureAwait(true);
    }

    private void OnClearFilter(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
            vm.ClearSeverityFilter();
    }

    // A summary tile toggles the severity filter named by its key.
    private void OnTileInvoked(object? sender, SummaryTileInvokedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
            vm.ToggleSeverity(e.Key);
    }

    private async void OnCardFix(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AlertCardViewModel card && DataContext is AlertCentrePageViewModel vm)
            await vm.FixCardAsync(card).ConfigureAwait(true);
    }

    private async void OnCardMarkSeen(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AlertCardViewModel card && DataContext is AlertCentrePageViewModel vm)
            await vm.MarkCardSeenAsync(card).ConfigureAwait(true);
    }

    private async void OnCardHideFromStrip(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AlertCardViewModel card && DataContext is AlertCentrePageViewModel vm)
        {
            // IsChecked is read after the click has flipped it, so unchecked means the user just
            // switched hiding off and the card is unhidden. A checked toggle, or a sender that is
            // not a ToggleButton, hides the card for this session.
            if (sender is Avalonia.Controls.Primitives.ToggleButton { IsChecked: false })
                await vm.UnhideCardAsync(card).ConfigureAwait(true);
            else
                await vm.HideCardForThisSessionAsync(card).ConfigureAwait(true);
        }
    }

    private async void OnCardCheckAgain(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The per-card overload rechecks only this card, unlike the argument-less call used by the
        // page buttons.
        if ((sender as Control)?.DataContext is AlertCardViewModel card && DataContext is AlertCentrePageViewModel vm)
            await vm.CheckAgainAsync(card).ConfigureAwait(true);
    }

    private async void OnShowAgain(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AlertCardViewModel card && DataContext is AlertCentrePageViewModel vm)
            await vm.UnhideCardAsync(card).ConfigureAwait(true);
    }

    private async void OnHistorySortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (DataContext is not AlertCentrePageViewModel vm) return;
        // Handled is set before the await because an async void handler returns to the event route
        // at its first await, and marking it later would come too late to stop the table's own
        // handling.
        e.Handled = true;
        // The direction becomes a flag: Ascending gives true and Descending gives false.
        await vm.SortHistoryAsync(e.Direction == ListSortDirection.Ascending).ConfigureAwait(true);
    }

    private async void OnHistorySearchCommitted(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
            await vm.ApplyHistorySearchAsync().ConfigureAwait(true);
    }
}
