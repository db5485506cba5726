using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The whole of buying from a supplier, kept on one page.
/// ViewModel: QuickPurchasePageViewModel.
/// </summary>
/// <remarks>
/// The page owns nothing but the focus moves and the picker's hand-back.
/// Every figure, refusal and "may I continue?" answer comes out of the
/// page model.
/// </remarks>
public sealed partial class QuickPurchasePageView : UserControl
{
    /// <summary>
    /// The size picker, floated over the form in the dialog layer.
    /// Built in code by <see cref="AddVariantSections"/>.
    /// </summary>
    private QuickVariantChooser? chooser;

    private QuickPurchasePageViewModel? watched;

    private bool doneWas;

    /// <summary>
    /// Puts the focus in the size picker's filter when the picker opens.
    /// </summary>
    private void OnVariantsOpened(object? sender, System.EventArgs e) =>
        chooser?.FocusFilter();

    public QuickPurchasePageView(
        QuickPurchasePageViewModel model)
        : this()
    {
        DataContext = model;
    }

    /// <summary>
    /// Adds the sizes section to the product form, just above the serial
    /// note, and the chooser to the dialog layer, just beneath the leave
    /// dialog.
    /// </summary>
    private void AddVariantSections()
    {
        Panel here = ProductForm;
        // The section is inserted at the serial note's current index, which places it directly
        // before the note; the note must already be in the form or IndexOf returns -1 and Insert
        // throws.
        here.Children.Insert(
            here.Children.IndexOf(SerialChoiceNote),
            new QuickProductVariantsSection());

        chooser = new QuickVariantChooser();
        Panel layer = DialogPanel;
        // Same rule as above: the chooser lands just under the leave dialog only while that dialog
        // is a child of the layer.
        layer.Children.Insert(
            layer.Children.IndexOf(LeaveDialog), chooser);
    }

    /// <summary>
    /// Attaches or releases the size picker for one model.
    /// </summary>
    private void WatchVariants(
        QuickPurchasePageViewModel model, bool attach)
    {
        if (attach)
        {
            model.Variants.Opened += OnVariantsOpened;
            // The chooser is only built by AddVariantSections, so the data context is set only
            // when that has already run; otherwise only the Opened handler is attached.
            if (chooser is not null) chooser.DataContext = model.Variants;
        }
        else
        {
            // Detaching leaves the chooser's data context pointing at the old Variants; only the
            // event is released.
            model.Variants.Opened -= OnVariantsOpened;
        }
    }

    /// <summary>
    /// True when a size box keeps the Enter key for itself.
    /// </summary>
    private static bool BoxOwnsEnter(KeyEventArgs e)
    {
        bool owns = false;
        // The helper may only set the flag, so it starts false and stays false when no size box
        // claims the key.
        VariantBoxOwnsEnter(e, ref owns);
        return owns;
    }

    private QuickPurchasePageViewModel? Model => DataContext as QuickPurchasePageViewModel;

    private static void Observe(Task running) =>
        ViewTasks.Observe(running);

    /// <summary>
    /// Posted so the layout of this very call has settled before the
    /// focus moves.
    /// </summary>
    private void FocusScanSoon() => Dispatcher.UIThread.Post(() => ProductPicker.Focus(), DispatcherPriority.Loaded);

    private void OnScanFocusRequested(object? sender, System.EventArgs e) => FocusScanSoon();

    private void OnGridScanFocusRequested(object? sender, RoutedEventArgs e)
    {
        // Marked handled so the routed request does not travel further up once this page has taken
        // it.
        e.Handled = true;
        FocusScanSoon();
    }

    private void OnLineFocusRequested(object? sender, ReceiptLineViewModel line) =>
        FocusQuantitySoon(line, attemptsLeft: 4);

    private void OnLineBoxFocusRequested(object? sender, LineBoxFocusEventArgs e) =>
        FocusBoxSoon(e.Line, e.Box, attemptsLeft: 4);

    private void FocusBoxSoon(ReceiptLineViewModel line, LineBox box, int attemptsLeft) =>
        Dispatcher.UIThread.Post(
            () =>
            {
                // FocusBox reports false while the row's box is not yet realised; each retry posts
                // again at Loaded priority, so four attempts allow up to five tries before the
                // request is silently dropped.
                if (!LineGrid.FocusBox(line, box) && attemptsLeft > 0)
                {
                    FocusBoxSoon(line, box, attemptsLeft - 1);
                }
            },
            DispatcherPriority.Loaded);

    /// <summary>
    /// Onto the quantity of a picked row. Retried a few times while the
    /// layout settles, then falls back to the scan box.
    /// </summary>
    private void FocusQuantitySoon(ReceiptLineViewModel line, int attemptsLeft) =>
        Dispatcher.UIThread.Post(
            () =>
            {
                // Unlike the box request, running out of attempts here hands the focus back to the
                // scan box rather than leaving it nowhere.
                if (LineGrid.FocusQuantity(line))
                {
                    return;
                }

                // Starting from four, the quantity is tried five times in all, each after the next
                // layout pass.
                if (attemptsLeft > 0)
                {
                    FocusQuantitySoon(line, attemptsLeft - 1);
                }
                else
                {
                    FocusScanSoon();
                }
            },
            DispatcherPriority.Loaded);

    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // The picker is cleared before the model adds the pick, so the next scan starts from an
        // empty box even while the add is still running.
        ProductPicker.ClearSelection();
        Observe(model.AddPickedAsync(e.Pick));
    }

    private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        ProductPicker.ClearSelection();
        model.ProductNotFound(e.Text);
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Escape reaches here only if nothing below handled it, and only without modifiers; the
        // event counts as handled only when the model's Cancel says it acted.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
            && Model is { } model)
        {
            e.Handled = model.Cancel();
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.CloseDialog();

    private void OnDevicesRequested(object? sender, ProductLineEventArgs e)
    {
        if (Model is { } model && e.Row is ReceiptLineViewModel line)
        {
            model.BeginDevices(line);
        }
    }

    private void OnLineRemoved(object? sender, ProductLineEventArgs e)
    {
        if (Model is { } model && e.Row is ReceiptLineViewModel line)
        {
            model.RemoveLine(line);
        }
    }

    private void OnAddProduct(object? sender, RoutedEventArgs e) => Model?.BeginAddProduct();

    /// <summary>
    /// The picker's ActionQuery, or null when the sender is not a PickerBox, is passed on as the
    /// starting text for the new supplier.
    /// </summary>
    private void OnNewSupplier(object? sender, System.EventArgs e) =>
        Model?.BeginAddSupplier((sender as PickerBox)?.ActionQuery);

    private void OnNewCustomer(object? sender, System.EventArgs e) =>
        Model?.BeginAddCustomer((sender as PickerBox)?.ActionQuery);

    private void OnRemoveEmptyLines(object? sender, RoutedEventArgs e) =>
        Model?.RemoveEmptyLines();

    private void OnCustomerCancel(object? sender, RoutedEventArgs e) => Model?.Customer.Close();

    private void OnCustomerAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // Submits are started and handed to ViewTasks.Observe rather than awaited, so the handler
        // returns at once.
        if (model is not null) Observe(model.Customer.SubmitAsync());
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnProductCancel(object? sender, RoutedEventArgs e) => Model?.Product.Close();

    private void OnAddWarranty(object? sender, RoutedEventArgs e)
    {
        // The warranty editor is focused only when the model actually returns a new warranty; the
        // post lets the added row be laid out first.
        if (Model?.Product.AddWarranty() is null) return;
        Dispatcher.UIThread.Post(ProductWarranty.FocusFirst, DispatcherPriority.Loaded);
    }

    private void OnProductAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.Product.SubmitAsync());
    }

    private void OnAnother(object? sender, RoutedEventArgs e) => Model?.StartAnother();

    private void OnOpenBill(object? sender, RoutedEventArgs e) => Model?.OpenBill();

    private void OnOpenReceipt(object? sender, RoutedEventArgs e) => Model?.OpenReceipt();
}
