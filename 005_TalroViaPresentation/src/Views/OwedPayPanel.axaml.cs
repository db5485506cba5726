using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The amount and the paying account Pay To takes. The payment runs unawaited and
/// its faults are observed.
/// </summary>
[EditionFeature(Feature.NetBalances)]
public sealed partial class OwedPayPanel : UserControl
{
    private void OnPay(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless the panel is bound to a pay model.
        if (DataContext is OwedPayViewModel model)
            Observe(model.PayAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Cancel only asks the model to close; the amount and account entered are not submitted.
        if (DataContext is OwedPayViewModel model)
            model.RequestClose();
    }

    private static void Observe(System.Threading.Tasks.Task running)
        => ViewTasks.Observe(running);
}
