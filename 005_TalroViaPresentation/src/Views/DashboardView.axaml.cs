namespace TalroVia.Presentation.Views;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

/// <summary>Code-behind coordinating arrange dialog interactions and toolbar actions.</summary>
[EditionFeature(Feature.ReportsAnalytics)]
public sealed partial class DashboardView : UserControl
{
    /// <summary>Creates the dashboard view without a bound view model.</summary>
    public DashboardView() => this.InitializeComponent();

    /// <summary>Creates the dashboard view with a bound view model for preview tooling.</summary>
    /// <param name="viewModel">The dashboard view model instance.</param>
    public DashboardView(DashboardViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Shared by the preset box and both date pickers. Skipped while the view model is
    /// repopulating, so programmatic resets of the filters do not each start a refresh, and while
    /// the preset has no name.
    /// </summary>
    private async void OnFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel && !viewModel.IsRepopulating && !string.IsNullOrEmpty(viewModel.Preset.Name))
        {
            // ConfigureAwait(true) resumes on the UI thread, because the view model's bound state
            // changes after the await.
            await viewModel.RefreshAsync().ConfigureAwait(true);
        }
    }

    private async void OnRetry(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel)
        {
            await viewModel.RefreshAsync().ConfigureAwait(true);
        }
    }

    // Page-level shortcuts: Ctrl+Alt+A opens Arrange; while the dialog is open, Alt+Up/Down
    // move the selection, Delete hides and Insert restores it. Bubbling from anywhere in the
    // view (including dialog children); ignored while the view is not on screen.
    private void OnScreenKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // The handler sits on the root grid and sees bubbled keys from every child. A hidden view
        // must not act on them.
        if (!this.IsEffectivelyVisible || this.DataContext is not DashboardViewModel viewModel)
        {
            return;
        }

        if (viewModel.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.DashboardArrange, e))
        {
            // Ctrl+Alt+A is marked handled even when the dialog is already open, so it never
            // reaches other handlers; it does not reopen the dialog or reset pending edits.
            e.Handled = true;
            if (!viewModel.IsArrangeOpen)
            {
                viewModel.OpenArrange();
            }

            return;
        }

        // Every key below acts only on the open dialog. Plain Up/Down fall through to the list's
        // own navigation.
        if (!viewModel.IsArrangeOpen)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                e.Handled = true;
                viewModel.MoveSelected(-1);
                // Moving or hiding a row can shift or drop the focused item, so focus is put back
                // in the arrange list each time.
                this.KeepFocusInArrangeList();
                break;
            case Key.Down when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                e.Handled = true;
                viewModel.MoveSelected(1);
                this.KeepFocusInArrangeList();
                break;
            case Key.Delete:
                e.Handled = true;
                viewModel.SetSelectedVisible(false);
                this.KeepFocusInArrangeList();
                break;
            case Key.Insert:
                e.Handled = true;
                viewModel.SetSelectedVisible(true);
                this.KeepFocusInArrangeList();
                break;
        }
    }

    // Puts the keyboard back on the arrange list's selected row once the list has re-laid itself out.
    private void KeepFocusInArrangeList() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (ArrangeList.SelectedItem is { } item && ArrangeList.ContainerFromItem(item) is { } row)
        {
            row.Focus();
        }
        else
        {
            ArrangeList.Focus();
        }
    }, Avalonia.Threading.DispatcherPriority.Background);

    private void OnCardOpen(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel
            && sender is Control { DataContext: DashboardCardViewModel card })
        {
            // The card's Intent decides what opens; the sender's DataContext must be a card, or
            // nothing happens.
            viewModel.Open(card.Intent);
        }
    }

    private void OnArrangeOpen(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel && !viewModel.IsArrangeOpen)
        {
            viewModel.OpenArrange();
        }
    }

    // Escape / light-dismiss: discard pending edits to the visible layout. Visible cards
    // on the page remain unchanged until Save.
    private void OnArrangeDismissed(object? sender, RoutedEventArgs e) => (this.DataContext as DashboardViewModel)?.CloseArrange();

    private void OnArrangeCancel(object? sender, RoutedEventArgs e) => (this.DataContext as DashboardViewModel)?.CloseArrange();

    private async void OnArrangeSave(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel)
        {
            await viewModel.SaveArrangeAsync().ConfigureAwait(true);
        }
    }

    private void OnArrangeMoveUp(object? sender, RoutedEventArgs e)
    {
        (this.DataContext as DashboardViewModel)?.MoveSelected(-1);
        this.KeepFocusInArrangeList();
    }

    private void OnArrangeMoveDown(object? sender, RoutedEventArgs e)
    {
        (this.DataContext as DashboardViewModel)?.MoveSelected(1);
        this.KeepFocusInArrangeList();
    }

    private void OnArrangeRemove(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel
            && sender is Control { DataContext: DashboardArrangeRowViewModel row })
        {
            // Row buttons act on their own row, so selection is moved to it first.
            // SetSelectedVisible only affects the current selection.
            viewModel.ArrangeSelection = row;
            viewModel.SetSelectedVisible(false);
            this.KeepFocusInArrangeList();
        }
    }

    private void OnArrangeRestore(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is DashboardViewModel viewModel
            && sender is Control { DataContext: DashboardArrangeRowViewModel row })
        {
            viewModel.ArrangeSelection = row;
            viewModel.SetSelectedVisible(true);
            this.KeepFocusInArrangeList();
        }
    }
}
