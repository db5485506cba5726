using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Money Statements destination. The code-behind holds only thin delegations
/// to the view model. A line's figure opens its source document. The trial
/// balance can be opened and closed, and the drill panel can be closed or
/// re-sorted by date.
/// </summary>
[EditionFeature(Feature.MoneyStatements)]
public sealed partial class MoneyStatementsPageView : UserControl
{
    /// <summary>
    /// Null until a MoneyStatementsPageViewModel is set, so every handler checks it first.
    /// </summary>
    private MoneyStatementsPageViewModel? Model => DataContext as MoneyStatementsPageViewModel;

    private void OnRowClicked(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext, so a click whose sender carries
        // another context is ignored.
        if (Model is { } model && (sender as Control)?.DataContext is MoneyStatementRow row)
            _ = model.OpenLineAsync(row);
    }

    private void OnTrialLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            _ = model.OpenTrialBalanceAsync();
    }

    private void OnTrialBackClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            _ = model.CloseTrialBalanceAsync();
    }

    private void OnDrillCloseClicked(object? sender, RoutedEventArgs e) => Model?.CloseDrill();

    private void OnDrillDateClicked(object? sender, RoutedEventArgs e) => Model?.ToggleDrillOrder();

    // Esc closes the drill when it is open; otherwise the key is left unhandled.
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Skipping an already-handled event leaves Escape to any inner control that consumed it
        // first. Marking it handled stops it reaching ancestors once the drill closes.
        if (e.Key == Key.Escape && !e.Handled && Model is { IsDrillOpen: true } model)
        {
            model.CloseDrill();
            e.Handled = true;
        }
    }
}
