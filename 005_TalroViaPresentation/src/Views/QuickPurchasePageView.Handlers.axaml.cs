using System.Linq;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;

using TalroVia.Application.Sales;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The quick purchase page: keyboard handling and focus for the form and the dialogs over it.</summary>
public sealed partial class QuickPurchasePageView : UserControl
{
    /// <summary>
    /// The variant chooser, added in code among the page's dialogs so it stands above the form while a phone's colour or a
    /// card's size is chosen.
    /// </summary>
    private QuickVariantChooser? chooser;

    private void OnVariantsOpened(object? sender, System.EventArgs e)
    {
        chooser?.FocusFilter();
    }

    /// <summary>For XAML, in the previewer, and anywhere else a model is attached without naming one.</summary>
    public QuickPurchasePageView()
    {
        InitializeComponent();
        // After InitializeComponent, because the named panels exist only then. Before any model is
        // set, so WatchVariants finds the chooser built.
        AddVariantSections();

        // Enter AND the arrows are resolved before anything else sees them. At the bubble a box's own keymap has already
        // answered them, so Enter would take the first suggestion instead of choosing whatever the arrows marked — and accept
        // a product the cashier never saw. The shortcut is resolved at the tunnel and the keystroke is swallowed so it reaches
        // nothing else.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Escape at the bubble, once nothing inside has taken it.
        AddHandler(InputElement.KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);

        // First focus once the page is on the screen.
        AttachedToVisualTree += (_, _) => FocusScanSoon();
    }

    /// <summary>For a host that hands the page its model.</summary>
    public QuickPurchasePageView(QuickPurchasePageViewModel model) : this()
    {
        // this() has already built the chooser, so this assignment also gives it model.Variants as
        // its context.
        DataContext = model;
    }

    /// <summary>The variant section goes into the product form just before the serial choice, and the chooser among the
    /// dialogs just before the leave dialog.</summary>
    private void AddVariantSections()
    {
        // SerialChoiceNote must be a direct child of ProductForm, as LeaveDialog must be of
        // DialogPanel. The index found first sets the insert position.
        ProductForm.Children.Insert(ProductForm.Children.IndexOf(SerialChoiceNote), new QuickProductVariantsSection());

        chooser = new QuickVariantChooser();
        // A later child draws above an earlier one, so the leave dialog still stands over the
        // chooser.
        DialogPanel.Children.Insert(DialogPanel.Children.IndexOf(LeaveDialog), chooser);
    }

    private void WatchVariants(QuickPurchasePageViewModel model, bool attach)
    {
        if (attach)
        {
            model.Variants.Opened += OnVariantsOpened;

            if (chooser is not null)
            {
                chooser.DataContext = model.Variants;
                return;
            }
        }
        else
        {
            // Only the event is detached; the chooser's context is replaced on the next attach.
            model.Variants.Opened -= OnVariantsOpened;
        }
    }

    /// <summary>
    /// The keys an open variant chooser answers: the arrows, Enter, Space and the digits. While the chooser is open
    /// <paramref name="open"/> is set, so the page behind it answers nothing.
    ///
    /// Operates on the model and the event so the rule holds without a control to hand.
    /// </summary>
    private static void PreviewVariantKeys(QuickPurchasePageViewModel model, KeyEventArgs e, ref bool open)
    {
        if (!model.Variants.IsOpen)
        {
            return;
        }

        // Set before any key is checked. Modified keys, Enter on a button and unlisted keys still
        // keep the page behind the chooser quiet.
        open = true;

        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        switch (e.Key)
        {
                case Key.Up:
                    // Handled only when the highlight actually moved, so an arrow at either end
                    // passes on.
                    e.Handled = model.Variants.Move(-1);
                    return;
                case Key.Down:
                    e.Handled = model.Variants.Move(1);
                    return;
                case Key.Enter when e.Source is not Button:
                    e.Handled = model.Variants.Confirm();
                    return;

                // Space toggles the highlighted option, unless it is being typed into a box that already holds text.
                case Key.Space when e.Source is TextBox { Text: null or "" } or ListBoxItem or ListBox:
                    e.Handled = model.Variants.ToggleHighlighted();
                    return;
            }

        // Reached only for keys the switch did not return on. A digit is handled only when it
        // toggled an option.
        if (VariantChoiceListView.PositionOf(e.Key) is { } digit && model.Variants.TryToggleByDigit(digit))
        {
            e.Handled = true;
        }
    }

    /// <summary>True when focus is in one of the variant-value boxes and that box holds text — the box answers Enter
    /// itself then; a second copy of the same submit would run it twice.</summary>
    private static void VariantBoxOwnsEnter(KeyEventArgs e, ref bool owns)
    {
        owns = e.Source is TextBox box
            && box.Text is { Length: > 0 }
            && box.FindAncestorOfType<VariantAttributeValuesView>() is not null;
    }

    private static bool BoxOwnsEnter(KeyEventArgs e)
    {
        var owns = false;
        VariantBoxOwnsEnter(e, ref owns);
        return owns;
    }

    private QuickPurchasePageViewModel? Model => DataContext as QuickPurchasePageViewModel;

    private QuickPurchasePageViewModel? watched;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        // By the time this runs, DataContext already holds the new model, so Model cannot reach
        // the old one. watched keeps the model the handlers were attached to. Without it, the old
        // model's focus requests would still move focus on this page.
        if (watched is not null)
        {
            watched.ScanFocusRequested -= OnScanFocusRequested;
            watched.LineFocusRequested -= OnLineFocusRequested;
            watched.LineBoxFocusRequested -= OnLineBoxFocusRequested;
            watched.Product.Opened -= OnProductOpened;
            watched.Customer.Opened -= OnCustomerOpened;
            WatchVariants(watched, attach: false);
            watched.PropertyChanged -= OnModelChanged;
        }

        watched = Model;

        if (watched is not null)
        {
            watched.ScanFocusRequested += OnScanFocusRequested;
            watched.LineFocusRequested += OnLineFocusRequested;
            watched.LineBoxFocusRequested += OnLineBoxFocusRequested;
            watched.Product.Opened += OnProductOpened;
            watched.Customer.Opened += OnCustomerOpened;
            WatchVariants(watched, attach: true);
            watched.PropertyChanged += OnModelChanged;
        }
    }

    /// <summary>A command started from a handler is observed, so a failure is logged rather than vanishing.</summary>
    /// <param name="running">The command task.</param>
    private static void Observe(System.Threading.Tasks.Task running)
    {
        ViewTasks.Observe(running);
    }

    private void FocusScanSoon()
    {
        // After the new layout has arranged the picker. Without the Dispatcher the focus is taken while the editor is still
        // collapsed, and a collapsed control takes no focus.
        Dispatcher.UIThread.Post(() => ProductPicker.Focus(), DispatcherPriority.Loaded);
    }

    private void OnScanFocusRequested(object? sender, System.EventArgs e)
    {
        FocusScanSoon();
    }

    private void OnGridScanFocusRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Focus goes to the picker, so the next scan lands in the right place.
        e.Handled = true;
        FocusScanSoon();
    }

    private void OnLineFocusRequested(object? sender, ReceiptLineViewModel line)
    {
        FocusQuantitySoon(line, attemptsLeft: 4);
    }

    private void OnLineBoxFocusRequested(object? sender, LineBoxFocusEventArgs e)
    {
        FocusBoxSoon(e.Line, e.Box, attemptsLeft: 4);
    }

    private void FocusBoxSoon(ReceiptLineViewModel line, LineBox box, int attemptsLeft)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Up to five tries, as for the quantity box; after the last, focus stays where it was.
            if (!LineGrid.FocusBox(line, box) && attemptsLeft > 0)
            {
                FocusBoxSoon(line, box, attemptsLeft - 1);
            }
        }, DispatcherPriority.Loaded);
    }

    private void FocusQuantitySoon(ReceiptLineViewModel line, int attemptsLeft)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!LineGrid.FocusQuantity(line))
            {
                // Each try is a fresh post at Loaded, so a row the grid has not yet built gets up
                // to five chances before focus falls back to the picker.
                if (attemptsLeft > 0)
                {
                    FocusQuantitySoon(line, attemptsLeft - 1);
                }
                else
                {
                    // The line's box could not take the focus; the next scan still has somewhere to land.
                    FocusScanSoon();
                }
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // Cleared before the add starts, so the picker is empty for the next scan while the add
        // still runs.
        ProductPicker.ClearSelection();
        Observe(model.AddPickedAsync(e.Pick, e.Text));
    }

    private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        ProductPicker.ClearSelection();
        model.ProductNotFound(e.Text);
    }

    private void OnProductOpened(object? sender, System.EventArgs e)
    {
        // Posted at Loaded for the same reason as FocusScanSoon: the dialog's box must be laid out
        // before it takes focus.
        Dispatcher.UIThread.Post(() => ProductName.Focus(), DispatcherPriority.Loaded);
    }

    private bool doneWas;

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        // doneWas starts false and follows IsDone. Another takes focus only on the change to done,
        // not on every property the model raises.
        if (model is null || model.IsDone == doneWas)
        {
            return;
        }

        doneWas = model.IsDone;
        if (doneWas)
        {
            // Posted so the finished view is laid out before Another takes focus.
            Dispatcher.UIThread.Post(() => Another.Focus(), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Enter submits the dialog that is open, and the page's save shortcut saves the form. The keystroke is resolved at the
    /// tunnel, against the state of the page, and handled once.
    ///
    /// Anything that owns the key itself — a button, a picker's drop-down — is left alone; that is what those controls are for.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data.</param>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // A dialog is modal. The page behind it — the form, its Save, the picker, the Done buttons — must not answer while
        // it is open.
        if (model.Product.IsOpen)
        {
            // The variant chooser opens from this dialog, so while it is open it answers its own keys first.
            var chooserOpen = false;
            PreviewVariantKeys(model, e, ref chooserOpen);
            if (chooserOpen)
            {
                return;
            }

            // The Enter handled here is never seen by the control it came from. Buttons and
            // MultiPickerBox keep their own Enter. A variant-value box with text keeps it too, or
            // the product would be submitted twice.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && e.Source is not Button and not MultiPickerBox && !BoxOwnsEnter(e))
            {
                e.Handled = true;
                Observe(model.Product.SubmitAsync());
            }

            return;
        }

        // Checked after the product dialog, so with both open only the product dialog answers
        // Enter.
        if (model.Customer.IsOpen)
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && e.Source is not Button)
            {
                e.Handled = true;
                Observe(model.Customer.SubmitAsync());
            }

            return;
        }

        // An open variant chooser answers its own keys, and the page behind it answers none.
        var handled = false;

        PreviewVariantKeys(model, e, ref handled);

        // handled is set whenever the variant chooser is open, whether or not it took the key. So
        // Enter-for-another and the save shortcut never fire behind an open chooser, even for keys
        // it ignores.
        if (handled)
        {
            return;
        }

        // Any other dialog over the page keeps the page's shortcuts quiet.
        if (model.IsAnyDialogOpen)
        {
            return;
        }

        // A focused button keeps Enter for its own click.
        if (model.IsDone && e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && e.Source is not Button)
        {
            // On the finished page Enter starts another purchase.
            e.Handled = true;
            model.StartAnother();
            return;
        }

        // Only on the form; on the finished page the save shortcut is left unhandled.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsForm)
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
    }

    /// <summary>Escape at the bubble, when nothing inside has taken it.</summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data.</param>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (Model is { } model)
        {
            // Handled only when Cancel reports it acted; otherwise Escape keeps bubbling to the
            // page's host.
            e.Handled = model.Cancel();
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        Model?.CloseDialog();
    }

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

    private void OnAddProduct(object? sender, RoutedEventArgs e)
    {
        Model?.BeginAddProduct();
    }

    private void OnNewSupplier(object? sender, System.EventArgs e)
    {
        // The supplier form is hosted on the page itself.
        Model?.BeginAddSupplier((sender as PickerBox)?.ActionQuery);
    }

    private void OnNewCustomer(object? sender, System.EventArgs e)
    {
        // Straight to the quick customer form on this page.
        Model?.BeginAddCustomer((sender as PickerBox)?.ActionQuery);
    }

    private void OnRemoveEmptyLines(object? sender, RoutedEventArgs e)
    {
        Model?.RemoveEmptyLines();
    }

    private void OnCustomerCancel(object? sender, RoutedEventArgs e)
    {
        Model?.Customer.Close();
    }

    private void OnCustomerAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        Observe(model.Customer.SubmitAsync());
    }

    private void OnCustomerOpened(object? sender, System.EventArgs e)
    {
        Dispatcher.UIThread.Post(() => CustomerName.Focus(), DispatcherPriority.Loaded);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        Observe(model.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Model?.Cancel();
    }

    private void OnProductCancel(object? sender, RoutedEventArgs e)
    {
        Model?.Product.Close();
    }

    private void OnAddWarranty(object? sender, RoutedEventArgs e)
    {
        // Once the new row is laid out, its name box takes the focus.
        if (Model?.Product.AddWarranty() is null)
        {
            return;
        }

        // The last visible box with that name is taken as the new row's; hidden ones are skipped.
        Dispatcher.UIThread.Post(
            () => this.GetVisualDescendants().OfType<TextBox>()
                .LastOrDefault(box => box.Name == "WarrantyCoverName" && box.IsEffectivelyVisible)?.Focus(),
            DispatcherPriority.Loaded);
    }

    private void OnProductAdd(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        Observe(model.Product.SubmitAsync());
    }

    private void OnAnother(object? sender, RoutedEventArgs e)
    {
        Model?.StartAnother();
    }

    private void OnOpenBill(object? sender, RoutedEventArgs e)
    {
        Model?.OpenBill();
    }

    private void OnOpenReceipt(object? sender, RoutedEventArgs e)
    {
        Model?.OpenReceipt();
    }
}
