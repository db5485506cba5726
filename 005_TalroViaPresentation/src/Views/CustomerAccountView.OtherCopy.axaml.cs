using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One customer's whole story — a ledger, not a receipt. A [← back] row and the header, the
/// slot for the group action, then [Edit][See history][Receive money][Refund credit][Credit
/// limit][Fix an entry…]. A period picker + [Whole account] + [Printable statement] sit above
/// the table of movements (date, type, amounts, running balance); each movement row carries
/// its own quiet void button.
/// </summary>
[EditionFeature(Feature.CustomerAccount)]
public sealed partial class CustomerAccountView : UserControl
{
    public CustomerAccountView()
    {
        InitializeComponent();
        AccountTable.SortRequested += (_, e) =>
        {
            Account?.SortLines(e.Direction);
            // Marks the sort request handled. The ordering itself is left to the view model.
            e.Handled = true;
        };
    }

    /// <summary>The group action's slot — the page drops its button in here.</summary>
    internal ContentControl ChangeGroupSlot => GroupSlot;

    /// <summary>
    /// Null whenever DataContext is not a CustomerAccountViewModel, so every handler below then
    /// does nothing.
    /// </summary>
    private CustomerAccountViewModel? Account => DataContext as CustomerAccountViewModel;

    private void OnBack(object? sender, RoutedEventArgs e) => Account?.Close();

    private void OnEditDetails(object? sender, RoutedEventArgs e) => Account?.EditDetails();

    private void OnSeeHistory(object? sender, RoutedEventArgs e) => Account?.SeeHistory();

    private void OnReceiveMoney(object? sender, RoutedEventArgs e)
    {
        // The task goes to CustomersView.Observe instead of being awaited, so this void handler
        // returns at once.
        if (Account is { } account) CustomersView.Observe(account.ReceiveMoneyAsync());
    }

    private void OnRefundCredit(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account) CustomersView.Observe(account.RefundCreditAsync());
    }

    private void OnCreditLimit(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account) CustomersView.Observe(account.EditCreditLimitAsync());
    }

    private void OnCorrect(object? sender, RoutedEventArgs e) => Account?.BeginCorrect();

    private void OnWholeAccount(object? sender, RoutedEventArgs e)
    {
        if (Account is { } account) CustomersView.Observe(account.ShowWholeAccountAsync());
    }

    private void OnFullStatement(object? sender, RoutedEventArgs e) => Account?.Print();

    private void OnVoid(object? sender, RoutedEventArgs e)
    {
        if (Account is not { } account) return;
        // The void button sits inside a movement row, so its DataContext is that row's line. A
        // sender without one is ignored.
        if (sender is Control { DataContext: AccountLineViewModel line })
            account.BeginVoid(line);
    }
}
