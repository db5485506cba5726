/*
 * Code-behind for a panel that hands receive and cancel button events to a ReceiveMoneyViewModel
 * data context, doing nothing when the data context is null or another type.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CreditLedger)]
public sealed partial class ReceiveMoneyPanel : UserControl
{
    public ReceiveMoneyPanel() => InitializeComponent();

    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReceiveMoneyViewModel model)
        {
            // ReceiveAsync is not awaited, so the handler returns at once; the running task goes
            // to ViewTasks.Observe instead.
            Observe(model.ReceiveAsync());
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReceiveMoneyViewModel model)
        {
            model.Cancel();
        }
    }

    private static void Observe(Task running) => ViewTasks.Observe(running);
}
