using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The payment step: take tender against the total due, choose each method from a visible
/// list, and confirm with the amount focused; V-c.
/// </summary>
public sealed partial class PaymentView : UserControl
{
    /// <summary>The view's request to open the order-discount step; the scaffold owns the step change.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> DiscountRequestedEvent =
        RoutedEvent.Register<PaymentView, RoutedEventArgs>(nameof(DiscountRequested), RoutingStrategies.Bubble);

    /// <summary>The view's request to open the customer step; the scaffold owns the step change.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> CustomerRequestedEvent =
        RoutedEvent.Register<PaymentView, RoutedEventArgs>(nameof(CustomerRequested), RoutingStrategies.Bubble);

    private TradeInScanSlot tradeInSlot = null!;
    private PayoutPanel payoutPanel = null!;
    private VoucherEntry voucherEntry = null!;
    /// <summary>The model this view is currently attached to, so a new Show can detach the last one.</summary>
    private PaymentViewModel? bound;
    private bool _scrollQueued;

    public event EventHandler<RoutedEventArgs> DiscountRequested
    {
        // Handlers attach for Direct and Bubble, so they receive both the view's own raise and any
        // bubbled from inside it.
        add => AddHandler(DiscountRequestedEvent, value, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        remove => RemoveHandler(DiscountRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs> CustomerRequested
    {
        add => AddHandler(CustomerRequestedEvent, value, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        remove => RemoveHandler(CustomerRequestedEvent, value);
    }

    /// <summary>An unbound view, to be kept and bound to each sale through <see cref="Show"/>.</summary>
    public static PaymentView Kept() => new();

    public PaymentView(PaymentViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        Bind(viewModel);
    }

    private PaymentView()
    {
        InitializeComponent();
        // Tunnel routing lets OnRootKeyDown see key presses before the focused child, such as
        // the reference box, so a key marked handled there never reaches it.
        AddHandler(InputElement.KeyDownEvent, OnRootKeyDown, RoutingStrategies.Tunnel);
        AttachTradeInSections();
        AttachStoreCreditSections();
        TenderList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PaymentTenderRow>((_, _) => BuildTenderRow());
        // Loaded covers the first showing; later Show calls focus by posting instead, because
        // Loaded does not fire again while the view stays attached.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Builds the trade-in slot and the payout panel once, just above the amount label, so
    /// they mount exactly once and then rebind.
    /// </summary>
    private void AttachTradeInSections()
    {
        // The trade-in slot and the payout panel are inserted at the amount label's index, which
        // pushes the label down, leaving the label directly after the payout panel.
        var totalIndex = CentreColumn.Children.IndexOf(AmountLabel);
        tradeInSlot = new TradeInScanSlot();
        // The slot shows only while the host has attached a trade-in panel to the payment.
        tradeInSlot.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(PaymentViewModel.ShowsTradeInScan)));
        payoutPanel = new PayoutPanel();
        CentreColumn.Children.Insert(totalIndex, tradeInSlot);
        CentreColumn.Children.Insert(totalIndex + 1, payoutPanel);
    }

    /// <summary>Mounts the model's trade-in panel, once; the slot is the panel's only parent then.</summary>
    private void BindTradeInPanel(PaymentViewModel viewModel)
    {
        var slot = tradeInSlot;
        if (slot is not null && !ReferenceEquals(slot.Content, viewModel.TradeInPanel))
            slot.Content = viewModel.TradeInPanel;
    }

    /// <summary>
    /// Focuses the payout choice while the model is paying out, trying once more a
    /// turn later when the panel could not take focus yet.
    /// </summary>
    private void FocusPayoutChoice()
    {
        if (payoutPanel is not { } panel)
            return;

        Dispatcher.UIThread.Post(
            () =>
            {
                // Runs a dispatcher turn after the request, so the model may have left payout by
                // then; the retry happens only when the panel refused focus and the model is still
                // paying out, and there is no third attempt.
                if (Tender?.IsPayingOut != true || panel.FocusChoice())
                    return;

                Dispatcher.UIThread.Post(
                    () =>
                    {
                        if (Tender?.IsPayingOut == true)
                            panel.FocusChoice();
                    },
                    DispatcherPriority.Background);
            },
            DispatcherPriority.Background);
    }

    /// <summary>Builds the voucher entry above its status line and balance block.</summary>
    private void AttachStoreCreditSections()
    {
        // The voucher entry, status line and card list are inserted in that order at the balance
        // card's index, so the balance card ends up after all three.
        var balanceIndex = CentreColumn.Children.IndexOf(BalanceDueCard);
        voucherEntry = new VoucherEntry();
        CentreColumn.Children.Insert(balanceIndex, voucherEntry);
        CentreColumn.Children.Insert(balanceIndex + 1, new VoucherStatusLine());
        // The voucher card list sits under the status line, ahead of the balance.
        CentreColumn.Children.Insert(balanceIndex + 2, new VoucherCardList());
    }

    /// <summary>Attaches or detaches the refusal sound to the model's voucher refusals.</summary>
    private void WatchVouchers(PaymentViewModel model, bool attach)
    {
        if (attach)
            model.VoucherRefused += OnVoucherRefused;
        else
            model.VoucherRefused -= OnVoucherRefused;
    }

    /// <summary>A refused voucher reads the same Refused tone.</summary>
    private void OnVoucherRefused(object? sender, EventArgs e) =>
        ScanSound.ReportIfScanned(this, ProductEntryOutcome.Unavailable);

    /// <summary>Relanding in voucher mode focuses the entry, same frame as the amount box.</summary>
    private void FocusVoucherBox() => voucherEntry?.FocusBox();

    /// <summary>
    /// Binds the view to a fresh model and takes the keyboard coming in: a new sale normally
    /// (this view is rebuilt per sale), but Recall can arrive while the view is already open.
    /// </summary>
    public void Show(PaymentViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Bind(viewModel);
        // Focus the amount on a later dispatcher turn, at Input priority.
        Dispatcher.UIThread.Post(FocusAmount, DispatcherPriority.Input);
    }

    /// <summary>
    /// Drops the handlers and the data context and scrolls the method list back to the top, so
    /// none of it rides the retained stack (views are transient).
    /// </summary>
    public void Release()
    {
        Unbind();
        DataContext = null;
        // Clears a scroll still queued from the last model; any callback already posted still
        // runs, but with no data context it finds no model and does nothing.
        _scrollQueued = false;
        if (this.FindControl<ScrollViewer>("MethodScroller") is { } scroller)
            scroller.Offset = default;
    }

    /// <summary>
    /// Lays the view out ahead of visibility for the given working area;
    /// skipped while bound or for an empty area.
    /// </summary>
    public void Warm(Size area)
    {
        // Skipped while a model is bound, so warming never re-lays out a live sale; a zero or
        // negative width or height is refused because it gives nothing to measure.
        if (bound is not null || area.Width <= 0 || area.Height <= 0)
            return;

        Measure(area);
        Arrange(new Rect(area));
    }

    private void Bind(PaymentViewModel viewModel)
    {
        // Detaches the previous model's handlers first, so a second Show on an open view never
        // leaves the old model firing into this view.
        Unbind();

        bound = viewModel;
        DataContext = viewModel;
        // Runs before the collection and reset handlers attach; the slot's content is replaced
        // only when it is a different panel object, so rebinding the same model leaves the mounted
        // panel alone.
        BindTradeInPanel(viewModel);
        viewModel.Methods.CollectionChanged += OnMethodsChanged;
        viewModel.TenderBoxReset += OnTenderBoxReset;
        WatchVouchers(viewModel, attach: true);
    }

    private void Unbind()
    {
        if (bound is not null)
        {
            bound.Methods.CollectionChanged -= OnMethodsChanged;
            bound.TenderBoxReset -= OnTenderBoxReset;
            WatchVouchers(bound, attach: false);
            bound = null;
        }
    }

    /// <summary>Brings the selected method into view once per change burst, rather than once per row.</summary>
    private void OnMethodsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_scrollQueued)
            return;

        _scrollQueued = true;
        // Several row changes in one burst queue a single scroll; the flag is cleared inside the
        // posted callback, so a change arriving after that callback has run queues a fresh scroll.
        Dispatcher.UIThread.Post(
            () =>
            {
                _scrollQueued = false;
                BringSelectedMethodIntoView();
            },
            DispatcherPriority.Background);
    }

    private void OnTenderBoxReset(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                // Posted at Background so the model's reset has finished before focus moves;
                // voucher mode is checked before paying out, so when both hold the voucher box
                // wins.
                if (bound?.IsVoucherMode == true)
                    FocusVoucherBox();
                else if (bound?.IsPayingOut == true)
                    FocusPayoutChoice();
                else
                    FocusAmount();
            },
            DispatcherPriority.Background);
    }

    private PaymentViewModel? Tender => DataContext as PaymentViewModel;

    private void BringSelectedMethodIntoView()
    {
        if (Tender is not { } model || this.FindControl<ItemsControl>("MethodList") is not { } list)
            return;

        for (var index = 0; index < model.Methods.Count; index++)
        {
            if (!model.Methods[index].IsSelected)
                continue;

            var container = list.ContainerFromIndex(index);
            // Stops at the first selected row; when its container is not realised yet, no scroll
            // happens and later selected rows are not tried.
            if (container is null)
                return;

            container.BringIntoView();
            return;
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e) => FocusAmount();

    /// <summary>Puts the keyboard in the amount box, its text selected so typing replaces it;
    /// a prompt open over the payment (the bill discount) keeps the keyboard and its refusal.</summary>
    private void FocusAmount()
    {
        if (!AmountBox.IsEffectivelyVisible || TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual held
                && Avalonia.VisualTree.VisualExtensions.FindAncestorOfType<ModalSurface>(held) is { IsOpen: true })
            return;
        AmountBox.Focus();
        AmountBox.SelectAll();
    }

    /// <summary>
    /// The payment's keys: Enter in the trade-in slot feeds its scan, spends a typed voucher on a voucher
    /// method, applies a typed amount the selected method has not taken yet, and with nothing new typed
    /// takes the payment; Escape goes back to the cart.
    /// </summary>
    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || Tender is not { } model || model.IsShortfallOpen)
            return;

        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            StepSurface.RequestBack();
            return;
        }

        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || e.Source is Button)
            return;

        e.Handled = true;
        if (ShowsTradeInScan && tradeInSlot.IsKeyboardFocusWithin)
            ScanTradeIn();
        else if (model.IsVoucherMode && !string.IsNullOrWhiteSpace(model.VoucherCode))
            ApplyVoucher();
        else if (!string.IsNullOrWhiteSpace(AmountBox.Text)
                 && !(model.AmountField.TryGetMoney(model.Session.Totals.Currency, out var typed) && typed == model.Displayed.Tendered))
            ApplyEntered();
        else
            TakePayment();
    }

    /// <summary>Adds the typed amount as a further tender of the selected method.</summary>
    private void OnAddTender(object? sender, RoutedEventArgs e)
    {
        // The typed amount is taken first; a line is kept only once it settles something.
        if (!string.IsNullOrWhiteSpace(AmountBox.Text))
            ApplyEntered();
        if (Tender is { } model && !model.Session.Current.Settled.IsZero && !model.IsPayingOut)
            model.AddTender();
        FocusAmount();
    }

    /// <summary>Hands a typed payment reference, named by its box's tag, to the payment screen.</summary>
    private void OnReferenceChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { Tag: string code } box && Tender is { } model)
            model.CaptureReference(code, box.Text ?? string.Empty);
    }

    /// <summary>The total's Pay button still commits straight through, focus or no focus.</summary>
    private void OnTakePayment(object? sender, RoutedEventArgs e) => TakePayment();

    /// <summary>The voucher box's Apply button: the match test's yes, entered value and all.</summary>
    public void ApplyVoucher() => Tender?.ApplyVoucher();

    /// <summary>Whether Enter at the takings should feed the trade-in slot instead.</summary>
    public bool ShowsTradeInScan => Tender?.ShowsTradeInScan ?? false;

    /// <summary>
    /// Appraises the scanned or typed trade-in code; settle-time resolution
    /// owns every reason the code may not be taken.
    /// </summary>
    public void ScanTradeIn() => Run(model => model.ScanTradeInAsync());

    /// <summary>Applies the entered amount to the selected method.</summary>
    public void ApplyEntered() => Tender?.ApplyEntered();

    /// <summary>Opens the shortfall prompt when it applies; otherwise confirms the payment.</summary>
    public void TakePayment()
    {
        // When the shortfall prompt opens, confirmation waits for the cashier's answer; otherwise
        // the payment is confirmed with no way to cancel it from here.
        if (Tender is { } tender && tender.TryOpenShortfallPrompt(false))
            return;

        Run(model => model.ConfirmAsync(CancellationToken.None));
    }

    /// <summary>
    /// Selects a method by its shortcut chord; otherwise Alt with a digit applies the matching
    /// quick tender (0 for the tenth).
    /// </summary>
    private void OnQuickTenderKey(object? sender, KeyEventArgs e)
    {
        if (Tender is not { } model)
            return;

        // A method shortcut takes the chord first, so a method bound to an Alt+digit chord shadows
        // the quick tender at that position.
        if (model.SelectMethodByShortcut(ShortcutChordToken.Format(SalesKeyMap.Chord(e.Key, e.KeyModifiers))))
        {
            e.Handled = true;
            return;
        }

        // Only Alt on its own counts; Alt together with Shift or Control falls through and leaves
        // the key unhandled.
        if (e.KeyModifiers != KeyModifiers.Alt)
            return;

        var index = e.Key switch
        {
            Key.D1 or Key.NumPad1 => 1,
            Key.D2 or Key.NumPad2 => 2,
            Key.D3 or Key.NumPad3 => 3,
            Key.D4 or Key.NumPad4 => 4,
            Key.D5 or Key.NumPad5 => 5,
            Key.D6 or Key.NumPad6 => 6,
            Key.D7 or Key.NumPad7 => 7,
            Key.D8 or Key.NumPad8 => 8,
            Key.D9 or Key.NumPad9 => 9,
            Key.D0 or Key.NumPad0 => 10,
            _ => 0,
        };
        // The index is 1-based; D0 maps to 10, so ten quick tenders are reachable, and a digit
        // past the list's count is left unhandled for other handlers.
        if (index == 0 || index > model.QuickTenders.Count)
            return;

        model.ApplyQuickTender(index);
        e.Handled = true;
    }

    private void OnQuickTenderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Tender is { } model && sender is Border { Tag: string text })
            model.ApplyQuickTender(model.QuickTenderTexts.ToList().IndexOf(text) + 1);

        e.Handled = true;
    }

    private void OnSelectMethod(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border { Tag: Guid tag })
            Tender?.SelectMethod(tag);

        // Marked handled even when the sender carries no Guid tag, so the press never reaches
        // parent handlers.
        e.Handled = true;
    }

    /// <summary>The order-discount link raises the step request rather than changing steps itself.</summary>
    private void OnDiscountRequested(object? sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(DiscountRequestedEvent));

    /// <summary>The customer link raises the step request; the scaffold owns the step change.</summary>
    private void OnCustomerRequested(object? sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(CustomerRequestedEvent));

    /// <summary>
    /// The returned task goes through Run, like the other asynchronous calls, so the shared observer sees it.
    /// </summary>
    private void OnRemoveBillDiscount(object? sender, RoutedEventArgs e) => Run(model => model.RemoveBillDiscountAsync());

    private void OnBackToCart(object? sender, RoutedEventArgs e) =>
        this.FindControl<SalesStepSurface>("StepSurface")?.RequestBack();

    private void Run(Func<PaymentViewModel, Task> attempt)
    {
        if (DataContext is not PaymentViewModel model)
            return;

        // Does nothing without a bound model; the task is handed to the shared observer instead of
        // being awaited, which keeps the key and click handlers synchronous.
        ViewTasks.Observe(attempt(model));
    }
}
