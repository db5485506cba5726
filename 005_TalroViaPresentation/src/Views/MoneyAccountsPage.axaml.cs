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
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    private MoneyAccountsPageViewModel? Model => DataContext as MoneyAccountsPageViewModel;

    /// <summary>The page's key: a new account.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is { IsAdding: false } model && model.PageKeys.Matches(SalesCommand.PageNew, e))
        {
            e.Handled = true;
            model.BeginAdd();
            NewNameBox.Focus();
        }
    }

    private void OnSaveAdd(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ViewTasks.Observe(model.SaveAddAsync());
    }

    private void OnCancelAdd(object? sender, RoutedEventArgs e) => Model?.CancelAdd();

    private void OnCreditClick(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ViewTasks.Observe(model.SetCreditAsync(CreditSwitch.IsChecked == true));
    }
}
