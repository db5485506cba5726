/*
 * Forwards user actions from the statement view to its StaffStatementTabViewModel, which does the
 * work. Attaching to the visual tree starts a reload, sort, advance and pay go straight to the
 * view model, and the payslip and loan-change clicks first recover their row from the sender's
 * DataContext. Each handler does nothing when DataContext is not that view model.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.StaffPay;

namespace TalroVia.Presentation.Views;

/// <summary>The staff statement's body: the statement table, sortable by
/// date, with a payslip link per line, and the loan rows, each of which
/// offers its own instalment change control.</summary>
[EditionFeature(Feature.HumanResources)]
public sealed partial class StaffStatementTabView : UserControl
{
    public StaffStatementTabView() => InitializeComponent();

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // A reload starts on every attach, so removing and re-adding the view starts another one.
        if (DataContext is StaffStatementTabViewModel viewModel)
        {
            viewModel.ReloadAsync();
        }
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        (DataContext as StaffStatementTabViewModel)?.SortByDate(e.Direction);
        // Marks the sort request handled so handlers further up the tree don't also act on it.
        e.Handled = true;
    }

    private void OnAdvance(object? sender, RoutedEventArgs e)
    {
        (DataContext as StaffStatementTabViewModel)?.BeginAdvance();
    }

    private void OnPay(object? sender, RoutedEventArgs e)
    {
        (DataContext as StaffStatementTabViewModel)?.BeginPay();
    }

    private void OnOpenPayslip(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StaffStatementTabViewModel viewModel)
        {
            return;
        }
        // The row is read from the clicked control's DataContext, and a sender without a
        // StatementLineRowViewModel there is ignored.
        if (sender is Control control && control.DataContext is StatementLineRowViewModel row)
        {
            viewModel.OpenPayslip(row);
        }
    }

    private void OnChangeLoan(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StaffStatementTabViewModel viewModel)
        {
            return;
        }
        // This is the same lookup as the payslip handler, but it expects a loan row.
        if (sender is Control control && control.DataContext is PersonLoanRowViewModel row)
        {
            viewModel.ChangeInstalment(row);
        }
    }
}
