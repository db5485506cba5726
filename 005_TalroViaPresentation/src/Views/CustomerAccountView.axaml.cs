/*
 * Code-behind for a single customer account. It forwards button clicks and table sort requests to
 * the CustomerAccountViewModel in DataContext and does nothing when none is bound. Asynchronous
 * actions are handed to CustomersView.Observe rather than awaited. Voiding takes the line from the
 * clicked control's DataContext, so it acts only for controls bound to an AccountLineViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Represents the TalroVia customer account view component.
/// </summary>
[EditionFeature(Feature.Credit)]
public sealed partial class CustomerAccountView : UserControl
{
    public CustomerAccountView()
    {
        InitializeComponent();

        // The clicked header is forwarded to the account, which orders its own lines.
        AccountTable.SortRequested += (_, e) =>
        {
            Account?.SortLines(e.Direction);
            // This is set whether or not an account is bound, so every sort request from this
            // table is marked handled here.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Gives other code in the assembly access to the GroupSlot element under the name
    /// ChangeGroupSlot.
    /// </summary>
    internal ContentControl ChangeGroupSlot => GroupSlot;

    private CustomerAccountViewModel? Account => DataContext as CustomerAccountViewModel;

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        Account?.Close();
    }

    private void OnEditDetails(object? sender, RoutedEventArgs e)
    {
        Account?.EditDetails();
    }

    private void OnSeeHistory(object? sender, RoutedEventArgs e)
    {
        Account?.SeeHistory();
    }

    private void OnReceiveMoney(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            // This and the other asynchronous actions below are not awaited; CustomersView.Observe
            // receives the task, so the click handler does not wait for the operation.
            CustomersView.Observe(account.ReceiveMoneyAsync());
        }
    }

    private void OnRefundCredit(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            CustomersView.Observe(account.RefundCreditAsync());
        }
    }

    private void OnCreditLimit(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            CustomersView.Observe(account.EditCreditLimitAsync());
        }
    }

    private void OnCorrect(object? sender, RoutedEventArgs e)
    {
        Account?.BeginCorrect();
    }

    private void OnWholeAccount(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account)
        {
            CustomersView.Observe(account.ShowWholeAccountAsync());
        }
    }

    private void OnFullStatement(object? sender, RoutedEventArgs e)
    {
        Account?.Print();
    }

    private void OnVoid(object? sender, RoutedEventArgs e)
    {
        // Both a bound account and a sender whose DataContext is an AccountLineViewModel are
        // required; a click failing either test is ignored.
        if (Account is { } account && sender is Control { DataContext: AccountLineViewModel line })
        {
            account.BeginVoid(line);
        }
    }
}
