/*
 * Code-behind that passes back, sort and row-open events to the PayRegisterViewModel in
 * DataContext; each event is ignored while no such model is set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Pay register list, bound to PayRegisterViewModel.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class PayRegisterView : UserControl
{
    public PayRegisterView() => InitializeComponent();

    private PayRegisterViewModel? Model => DataContext as PayRegisterViewModel;

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.Close();

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        Model?.SortByDate(e.Direction);
        // Set after sorting, so later handlers see the request as already dealt with.
        e.Handled = true;
    }

    private void OnOpenRow(object? sender, RoutedEventArgs e)
    {
        // The row is read from the sender's DataContext; senders bound to anything else are
        // ignored.
        if (Model is { } vm && (sender as Control)?.DataContext is PayRegisterRowViewModel row)
            vm.OpenRow(row);
    }
}
