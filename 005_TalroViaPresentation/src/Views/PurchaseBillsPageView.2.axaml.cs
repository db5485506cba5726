using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The purchase-bills page: the list of supplier bills, the lines waiting for a price,
/// what is owed, one bill, and entering a bill.
/// </summary>
public sealed partial class PurchaseBillsPageView : UserControl
{

    /// <summary>
    /// Moves the focus to where the page opens.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Loaded can fire again when the view is re-added; the IsAttached check limits Attach and
        // the focus move to the first load.
        if (DataContext is not PurchaseBillsPageViewModel model || model.IsAttached)
            return;
        model.Attach();

        // Each focus call is posted so it runs after the current load pass. Mode and the flags are
        // read after Attach.
        if (model.Mode == BillsMode.Entering && model.CanFindTheBill)
            Dispatcher.UIThread.Post(() => TheirNumberBox.Focus());
        else if (model.Mode is BillsMode.Bill or BillsMode.Void)
            Dispatcher.UIThread.Post(() => WaitingHeader.BackLink?.Focus());
        else if (model.CanGoBack)
            Dispatcher.UIThread.Post(() => ToPayBar.FocusSearch());
        else
            Dispatcher.UIThread.Post(() =>
            {
                // CanPay is read when the posted call runs. PayButton is visible only while CanPay
                // holds.
                if (model.CanPay)
                    PayButton.Focus();
                else
                    BillHeader.BackLink?.Focus();
            });
    }
}
