using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffPayroll)]
public sealed partial class FinalPayDialogView : UserControl
{
    public FinalPayDialogView() => InitializeComponent();

    /// <summary>
    /// Null whenever the DataContext is unset or of another type, so the click handlers below then
    /// do nothing.
    /// </summary>
    private FinalPayDialogViewModel? Model => DataContext as FinalPayDialogViewModel;

    /// <summary>Puts focus on the safe choice once the dialog is laid out, so Enter never confirms by accident.</summary>
    public void FocusSafeChoice() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => FinalSafe.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

    private void OnSafe(object? sender, RoutedEventArgs e) => Model?.Cancel();
    /// <summary>
    /// The save is handed to Observe rather than awaited, keeping the handler void.
    /// </summary>
    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            PayViewTasks.Observe(model.SaveAsync());
    }
}
