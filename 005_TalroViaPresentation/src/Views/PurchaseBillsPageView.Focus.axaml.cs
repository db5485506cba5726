using Avalonia.VisualTree;
using System.Linq;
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
        if (model.Mode == PurchaseBillsSurface.Enter && model.CanFindTheBill)
            Dispatcher.UIThread.Post(() => TheirNumberBox.Focus());
        else if (model.Mode is PurchaseBillsSurface.Bill)
            Dispatcher.UIThread.Post(() => FocusBack(WaitingHeader));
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
                    FocusBack(BillHeader);
            });
    }

    /// <summary>Puts the keyboard on a document header's back link (its template's PART_Back).</summary>
    private static void FocusBack(DocumentHeader header) =>
        header.GetVisualDescendants().OfType<Control>().FirstOrDefault(part => part.Name == "PART_Back")?.Focus();
}
