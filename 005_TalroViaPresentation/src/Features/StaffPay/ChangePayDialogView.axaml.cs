namespace TalroVia.Presentation.Features.StaffPay;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;

/// <summary>
/// ویوِ فرمِ تغییرِ حقوق: مرجع حقوق، کادر حقوقِ جدید (عدد انگلیسی با جداساز، پیشوند ریال)،
/// تاریخِ اثر و جملهٔ تاثیر — دو زبانه و RTL. رنگ/فاصله/کلیدها از Theme.axaml.
/// </summary>
[EditionFeature(Feature.PayrollQuickWorkflows)]
public sealed partial class ChangePayDialogView : UserControl
{
    private StaffMemberPayTabViewModel? watched;

    public ChangePayDialogView()
    {
        InitializeComponent();
    }

    private void OnAmountFocusRequested(object? sender, System.EventArgs e)
    {
        // تمرکز روی کادرِ مبلغ؛ با اولویتِ Loaded تا فوکوس روی کنترل نشسته بماند.
        Dispatcher.UIThread.Post(() => this.ChangeAmountBox.FocusField(), DispatcherPriority.Loaded);
    }
    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is not a StaffMemberPayTabViewModel, or is null, the click does
        // nothing.
        if (this.DataContext is StaffMemberPayTabViewModel { } vm)
        {
            vm.CloseDialog();
        }
    }
    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        // As with Cancel, Confirm does nothing unless the DataContext is the pay tab view model.
        if (this.DataContext is StaffMemberPayTabViewModel { } vm)
        {
            // The click handler returns void, so ConfirmChangeAsync is handed to
            // PayViewTasks.Observe instead of being awaited, and the handler returns before the
            // save finishes.
            PayViewTasks.Observe(vm.ConfirmChangeAsync());
        }
    }
}
