namespace TalroVia.Presentation.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

public partial class MoneyAccountsPage : UserControl
{
    /// <summary>
    /// Loads the control tree and bindings declared in MoneyAccountsPage.axaml.
    /// </summary>
    public MoneyAccountsPage()
    {
        InitializeComponent();
        // The page takes the keyboard when shown and on a click on its blank area, so its key answers.
        Focusable = true;
        Background = Avalonia.Media.Brushes.Transparent;
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!IsKeyboardFocusWithin) Focus(); }, Avalonia.Threading.DispatcherPriority.Background);
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    private MoneyAccountsPageViewModel? Model => DataContext as MoneyAccountsPageViewModel;

    /// <summary>The page's keys: a new account, and Escape to close the add form, asking first over a typed name.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is { IsAdding: false } model && model.PageKeys.Matches(SalesCommand.PageNew, e))
        {
            e.Handled = true;
            model.BeginAdd();
            // Posted, so the name box is shown before it takes the keyboard.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => NewNameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        }
        else if (Model is { IsAdding: true } adding && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            if (adding.LeaveQuestion.IsOpen) adding.LeaveQuestion.Dismiss();
            else if (adding.NewName.Trim().Length > 0) adding.LeaveQuestion.Ask(() => Focus());
            else OnCancelAdd(sender, e);
        }
    }

    private void OnSaveAdd(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ViewTasks.Observe(AddAsync(model));
    }

    // The form's buttons go with the form, so the page takes the keyboard back when it closes.
    private async System.Threading.Tasks.Task AddAsync(MoneyAccountsPageViewModel model)
    {
        if (await model.SaveAddAsync()) Focus();
    }

    private void OnCancelAdd(object? sender, RoutedEventArgs e)
    {
        Model?.CancelAdd();
        Focus();
    }

    private void OnCreditClick(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ViewTasks.Observe(model.SetCreditAsync(CreditSwitch.IsChecked == true));
    }
}
