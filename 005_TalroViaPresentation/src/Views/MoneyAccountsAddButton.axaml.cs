/*
 * Hosts a button whose click handler asks the money accounts page view model to begin adding an
 * account.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>A small button that starts adding a money account.</summary>
[EditionFeature(Feature.MultipleMoneyAccounts)]
public sealed partial class MoneyAccountsAddButton : UserControl
{
    public MoneyAccountsAddButton()
    {
        InitializeComponent();
    }

    private void OnBeginAdd(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is null or of any other type, the click does nothing.
        if (DataContext is MoneyAccountsPageViewModel vm) vm.BeginAdd();
    }
}
