/*
 * Code-behind for the customer account confirmation dialogs. Cancel closes the dialog, while the
 * void and correction confirmations start the account's asynchronous operations and hand their
 * tasks to CustomersView.Observe without awaiting them. Each handler reads the
 * CustomerAccountViewModel from DataContext when clicked and does nothing when none is bound.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Represents the TalroVia customer account dialogs view component.
/// </summary>
[EditionFeature(Feature.Credit)]
public sealed partial class CustomerAccountDialogs : UserControl
{
    public CustomerAccountDialogs()
    {
        InitializeComponent();
    }

    private CustomerAccountViewModel? Account => DataContext as CustomerAccountViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Account?.CloseDialog();
    }

    private void OnConfirmVoid(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            CustomersView.Observe(account.ConfirmVoidAsync());
        }
    }

    private void OnConfirmCorrect(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            CustomersView.Observe(account.CorrectAsync());
        }
    }
}
