/*
 * Code-behind for an Avalonia control that passes button clicks to the PersonMoneyViewModel held
 * in its DataContext. When the DataContext is anything else, each handler does nothing. Paying
 * owed money, repaying and saving start async work that is handed to PayViewTasks.Observe instead
 * of being awaited, so the click handler returns at once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffAndPayouts)]
public sealed partial class PersonMoneyView : UserControl
{
    public PersonMoneyView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is read again on each access, so handlers follow DataContext changes.
    /// </summary>
    private PersonMoneyViewModel? Model => DataContext as PersonMoneyViewModel;

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Model?.Cancel();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        Model?.Back();
    }

    private void OnPayOwed(object? sender, RoutedEventArgs e)
    {
        // Reading the model into a local means the null check and the call use the same instance.
        var model = Model;
        if (model is not null)
        {
            PayViewTasks.Observe(model.BeginPayOwedAsync());
        }
    }

    private void OnAdvance(object? sender, RoutedEventArgs e)
    {
        Model?.GiveAdvance();
    }

    private void OnRepay(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            PayViewTasks.Observe(model.BeginRepayAsync());
        }
    }

    private void OnChangeLoanInstalment(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The row comes from the clicked control's own DataContext. Clicks from controls not bound
        // to a loan row are ignored.
        if (model is not null && (sender as Control)?.DataContext is PersonLoanRowViewModel row)
        {
            model.BeginInstalment(row);
        }
    }

    private void OnWriteOffAdvance(object? sender, RoutedEventArgs e)
    {
        // Both write-off handlers call the same method and differ only in the kind passed.
        Model?.BeginWriteOff(WriteOffKind.Advance);
    }

    private void OnWriteOffLoan(object? sender, RoutedEventArgs e)
    {
        Model?.BeginWriteOff(WriteOffKind.Loan);
    }

    private void OnGo(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
        {
            PayViewTasks.Observe(model.SaveAsync());
        }
    }
}

/// <summary>
/// One loan the person has received and has not yet paid back, shown as a row
/// whose instalment can be changed.
/// </summary>
[EditionFeature(Feature.StaffAndPayouts)]
public sealed record PersonLoanRowViewModel(LoanStanding Loan, string Text, bool CanChange);
