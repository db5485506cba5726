/*
 * Code-behind for a panel whose refund and cancel handlers forward to a RefundMoneyViewModel in
 * DataContext, doing nothing when the context is another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Credits)]
public sealed partial class RefundMoneyPanel : UserControl
{
    public RefundMoneyPanel() => InitializeComponent();

    private void OnRefund(object? sender, RoutedEventArgs e)
    {
        // The refund task is not awaited; it goes to Observe, so the handler returns at once.
        if (DataContext is RefundMoneyViewModel vm) Observe(vm.RefundAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RefundMoneyViewModel vm) vm.Cancel();
    }

    private static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running);
}
