using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The amount Receive From takes. The receipt runs unawaited, the same way as the
/// owed-pay panel's.
/// </summary>
[EditionFeature(Feature.NetBalances)]
public sealed partial class OwedReceivePanel : UserControl
{
    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless the panel is bound to a receive model.
        if (DataContext is OwedReceiveViewModel model)
            Observe(model.ReceiveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Cancel only asks the model to close, so the amount entered is not recorded.
        if (DataContext is OwedReceiveViewModel model)
            model.RequestClose();
    }

    private static void Observe(System.Threading.Tasks.Task running)
        => ViewTasks.Observe(running);
}
