using System.ComponentModel;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

using TalroVia.Application.Sales;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Alert Centre. The warnings the app collects on its own, in the one
/// place where they can be looked at together.
///
/// Everything that actually does a thing lives on the <see cref="AlertCentrePageViewModel"/>.
/// What is left here is layout, and the glue between a button and a command.
/// </summary>
[EditionFeature(Feature.ViewBasicReports)]
public sealed partial class AlertCentrePageView : UserControl
{
    /// <summary>
    /// With no DataContext, every handler below finds no AlertCentrePageViewModel and does nothing.
    /// </summary>
    public AlertCentrePageView()
    {
        InitializeComponent();
    }

    /// <summary>Builds the page around its view model.</summary>
    public AlertCentrePageView(AlertCentrePageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // Only this constructor registers the Ctrl+F handler, so a page built without a view model
        // never reacts to the key. The handler stays attached for the life of the control.
        AddHandler(InputElement.KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Ctrl+F, anywhere on the History tab.
    /// </summary>
    /// <remarks>
    /// Handled on the tunnel, so that a child cannot take the key first.
    /// </remarks>
    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        // A page that is hidden but still in the tree would otherwise take Ctrl+F from whatever
        // page is showing.
        if (this.IsEffectivelyVisible
            && DataContext is AlertCentrePageViewModel vm
            && vm.IsHistoryTab
            && vm.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            // Only when every check above holds is the key swallowed. Otherwise it carries on
            // tunnelling untouched, so Ctrl+F still reaches children on other tabs.
            e.Handled = true;
            HistoryBar.FocusSearch();
        }
    }

    /// <summary><c>Check again</c>, for every rule.</summary>
    private async void OnCheckAll(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            // This is async void, so an exception from the view model is not caught here. The
            // continuation returns to the UI thread.
            await vm.CheckAgainAsync().ConfigureAwait(true);
        }
    }

    /// <summary><c>Check again</c>, on the no-connection card.</summary>
    private async void OnRetry(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            await vm.CheckAgainAsync().ConfigureAwait(true);
        }
    }

    /// <summary><c>Retry</c>, on the History tab's read failure.</summary>
    private async void OnRetryHistory(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            await vm.RetryHistoryAsync().ConfigureAwait(true);
        }
    }

    /// <summary><c>Show all alerts</c>, on the nothing-in-this-group card.</summary>
    private void OnClearFilter(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            vm.ClearSeverityFilter();
        }
    }

    /// <summary>The summary tiles filter by severity.</summary>
    private void OnTileInvoked(object? sender, SummaryTileInvokedEventArgs e)
        => (DataContext as AlertCentrePageViewModel)?.ToggleSeverity(e.Key);

    /// <summary>An alert card's <b>Open</b>.</summary>
    private void OnCardOpen(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is its card row from the item template, not the page. A button
        // outside a card does nothing.
        if (sender is Button { DataContext: AlertCardViewModel card }
            && DataContext is AlertCentrePageViewModel vm)
        {
            vm.Open(card);
        }
    }

    /// <summary>An action-required card's <b>Fix</b>, on every tab.</summary>
    private async void OnCardFix(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AlertCardViewModel card }
            && DataContext is AlertCentrePageViewModel vm)
        {
            // The card is handed through: the button's own row is the one to target.
            await vm.FixAsync(card).ConfigureAwait(true);
        }
    }

    /// <summary>An information card's <b>Mark as seen</b>, one card at a time.</summary>
    private async void OnCardMarkSeen(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AlertCardViewModel card }
            && DataContext is AlertCentrePageViewModel vm)
        {
            await vm.MarkSeenAsync(card).ConfigureAwait(true);
        }
    }

    /// <summary>An action-required card's <b>Hide from strip</b> tickbox.</summary>
    private async void OnCardHideFromStrip(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: AlertCardViewModel card }
            && DataContext is AlertCentrePageViewModel vm)
        {
            // IsChecked is a nullable bool, so an unset or indeterminate box counts as not hidden.
            // The cast cannot fail, because the pattern above already matched a CheckBox.
            await vm.SetStripHiddenAsync(card, ((CheckBox)sender).IsChecked == true)
                .ConfigureAwait(true);
        }
    }

    /// <summary><b>Check again</b> on one card, not the set.</summary>
    private async void OnCardCheckAgain(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AlertCardViewModel card }
            && DataContext is AlertCentrePageViewModel vm)
        {
            await vm.CheckAgainAsync(card).ConfigureAwait(true);
        }
    }

    /// <summary><c>Show again</c>, a row on the Seen tab.</summary>
    private async void OnShowAgain(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AlertSeenRowViewModel row }
            && DataContext is AlertCentrePageViewModel vm)
        {
            await vm.ShowAgainAsync(row).ConfigureAwait(true);
        }
    }

    /// <summary>A History column header's asc/desc request.</summary>
    private async void OnHistorySortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            // Handled is set before the await. Routing resumes once the handler yields, so setting
            // it afterwards would let the table apply its own sort as well.
            e.Handled = true;
            // Any direction other than Ascending sorts descending.
            await vm.SortHistoryAsync(e.Direction == ListSortDirection.Ascending).ConfigureAwait(true);
        }
    }

    /// <summary>A committed search on the History search box.</summary>
    private async void OnHistorySearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AlertCentrePageViewModel vm)
        {
            await vm.ApplyHistorySearchAsync().ConfigureAwait(true);
        }
    }
}
