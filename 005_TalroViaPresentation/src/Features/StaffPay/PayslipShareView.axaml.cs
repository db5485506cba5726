/*
 * Code-behind for an Avalonia payslip share view that forwards its cancel and open clicks to the
 * view model held in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffManagement)]
public sealed partial class PayslipShareView : UserControl
{
    public PayslipShareView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is not a PayslipShareViewModel, so both handlers then do nothing.
    /// </summary>
    private PayslipShareViewModel? Model => DataContext as PayslipShareViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm)
        {
            // The submit task is passed to PayViewTasks.Observe instead of being awaited, so the
            // click handler returns at once.
            PayViewTasks.Observe(vm.SubmitAsync());
        }
    }
}
