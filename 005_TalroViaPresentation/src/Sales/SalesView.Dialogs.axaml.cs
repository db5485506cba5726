using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    private void OnCustomerCleared(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesViewModel screen)
        {
            screen.ChooseAnonymousCustomer();
        }
    }

    /// <summary>A refused line's fix: a device with no price opens its card, a product its page.</summary>
    private void OnRefusedLineAction(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int key } && DataContext is SalesViewModel screen)
        {
            screen.RunRefusedAction(key);
        }
    }

    /// <summary>Lets a refused line go.</summary>
    private void OnRefusedLineRemoved(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int key } && DataContext is SalesViewModel screen)
        {
            screen.RemoveRefusedRow(key);
        }
    }

    private void OnCustomerQuickAddRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is SalesViewModel screen)
        {
            screen.BeginQuickAddCustomer();
        }
        // Marking the press handled stops it bubbling to the row's parents.
        e.Handled = true;
    }

    private void OnCustomerRemoved(object? sender, RoutedEventArgs e)
    {
        // Clears the current customer back to anonymous, only when
        // removing a customer is allowed.
        if (DataContext is SalesViewModel screen && screen.CanRemoveCustomer)
        {
            screen.ChooseAnonymousCustomer();
        }
    }

    private void OnCustomerQuickAddSaved(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesViewModel screen)
        {
            _ = screen.CreateCustomerFromSearchAsync();
        }
    }

    private void OnCustomerQuickAddCancelled(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesViewModel screen)
        {
            screen.CancelQuickAddCustomer();
        }
    }

    private void OnCustomerPickerCancelled(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesViewModel screen)
        {
            screen.CloseCustomerPicker();
        }
    }

    private void OnDrawerConfirmed(object? sender, RoutedEventArgs e) =>
        Screen?.ConfirmDrawerPromptAsync();

    private void OnDrawerCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.Escape();

    private void OnPriceCancelRowPressed(object? sender, PointerPressedEventArgs e)
    {
        Screen?.CancelPricePrompt();
        e.Handled = true;
    }

    private void OnPriceSetTotalRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Screen is {} screen) Observe(screen.ConfirmPriceAsTotalAsync());
        e.Handled = true;
    }

    private void OnPriceSetUnitRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Screen is {} screen) Observe(screen.ConfirmPriceAsync());
        e.Handled = true;
    }

    private void OnLineQuantityConfirmed(object? sender, RoutedEventArgs e) =>
        Screen?.ConfirmLineQuantityAsync();

    private void OnLineQuantityCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.CancelLineQuantityPrompt();

    private void OnQuantitySubmitted(object? sender, RoutedEventArgs e) =>
        Screen?.SubmitQuantity();

    /// <summary>Cancel on the measured quantity question does what Escape does there.</summary>
    private void OnQuantityCancelled(object? sender, RoutedEventArgs e)
    {
        if (Screen is { CaptureKind: CartCaptureKind.Quantity } screen) screen.Escape();
    }

    private void OnOtherItemConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Screen is {} screen) Observe(screen.ConfirmOtherItemAsync());
    }

    private void OnOtherItemCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.CancelOtherItem();

    private void OnSalespersonCancelled(object? sender, RoutedEventArgs e)
    {
        Screen?.SalespersonModal?.Dismiss();
        // Focus goes back to product entry whichever way the salesperson modal closes.
        FocusEntry();
    }

    private void OnSalespersonRemoved(object? sender, RoutedEventArgs e)
    {
        Screen?.SalespersonModal?.Remove();
        FocusEntry();
    }

    private void OnSalespersonChosen(object? sender, RoutedEventArgs e)
    {
        Screen?.SalespersonModal?.Enter();
        FocusEntry();
    }

    /// <summary>"Other item"'s carriage-advance rule: Enter moves from the
    /// name to the price, from the price to the quantity, and otherwise
    /// confirms the item. The price's visible entry is inside its
    /// <see cref="AffixBox"/>.</summary>
    private void AdvanceOtherItem(SalesViewModel screen)
    {
        // Enter on a focused button is that button's own, as in Add a customer: Cancel cancels.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Button button and not ToggleButton)
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        if (this.FindControl<ValidatedTextBox>("OtherItemNameBox") is { IsKeyboardFocusWithin: true })
        {
            if (this.FindControl<AffixBox>("OtherItemPriceBox") is {} box &&
                box.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } text)
            {
                text.Focus();
                text.SelectAll();
                return;
            }
        }
        // Also reached when the name box has focus but the price box has no inner TextBox yet.
        // Then neither move applies and the item is confirmed.
        if (this.FindControl<AffixBox>("OtherItemPriceBox") is { IsKeyboardFocusWithin: true } &&
            this.FindControl<ValidatedTextBox>("OtherItemQuantityBox") is { } quantity)
        {
            quantity.Focus();
            quantity.SelectAll();
            return;
        }
        Observe(screen.ConfirmOtherItemAsync());
    }

    /// <summary>The discount picker's rows are chosen by clicking a row
    /// through the same selection its keys use.</summary>
    private void OnDiscountModeAmountSelected(object? sender, PointerPressedEventArgs e)
    {
        // Row indexes follow the picker's order: 0 is amount, 1 is percentage.
        Screen?.SelectDiscountRow(0);
        e.Handled = true;
    }

    private void OnDiscountModePercentageSelected(object? sender, PointerPressedEventArgs e)
    {
        Screen?.SelectDiscountRow(1);
        e.Handled = true;
    }

    private void OnDiscountCancelRowPressed(object? sender, PointerPressedEventArgs e)
    {
        Screen?.CancelDiscountPrompt();
        e.Handled = true;
    }

    private void OnCloseConfirmed(object? sender, EventArgs e)
    {
        // Set before Close is called, so code reacting to the close already sees it as confirmed.
        closing = true;
        host?.Close();
    }

    private void OnCounterProductConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Screen is {} screen) Observe(screen.ConfirmCounterProductAsync());
    }

    private void OnCounterProductCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.CancelCounterProduct();

    private void OnAttachPickerChosen(object? sender, Guid productUid) =>
        Screen?.AttachPicker.Select(productUid);

    private void OnToolbarCommand(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: SalesCommandButtonViewModel command } &&
            Screen is {} screen)
        {
            // The button runs the same command its shortcut names, so a click and its shortcut
            // cannot diverge.
            screen.RequestCommand(command.Command);
            // Focus returns to product entry after each toolbar command.
            FocusEntry();
        }
    }

    /// <summary>
    /// Clicking the customer region runs the same command the keyboard
    /// uses to add a customer.
    /// </summary>
    private void OnCustomerRegionClicked(object? sender, RoutedEventArgs e) =>
        Screen?.RequestCommand(SalesCommand.SelectCustomer);

    private ProductSearchField? SearchField =>
        this.FindControl<ProductSearchField>("ProductSearch");

    /// <summary>
    /// Lands the operator in the product search field.
    /// </summary>
    private void FocusEntry() => SearchField?.Entry.FocusInput();

    private ModalHost? ModalSurfaces => this.FindControl<ModalHost>("SalesModalHost");

    /// <summary>
    /// A missing modal host counts as no modal open.
    /// </summary>
    private bool IsAnyModalOpen => ModalSurfaces?.IsAnySurfaceOpen == true;

    /// <summary>
    /// One entry point for Escape routing to a modal — every surface's
    /// existing view-model command does the actual state change, this
    /// only decides which one applies.
    /// </summary>
    private void OnModalDismissRequested(object? sender, RoutedEventArgs e)
    {
        if (Screen is not { } screen) { return; }
        // Branch order is the priority when several surfaces are open at once. An open confirm
        // prompt takes Escape before all others, and each later branch runs only when every
        // earlier one did not apply.
        if (screen.Confirm.IsOpen)
        {
            screen.Confirm.Close();
        }
        else if (!screen.IsApprovalOpen && screen.TradeInModal is { IsOpen: true } trade)
        {
            trade.Dismiss();
        }
        else if (screen.Payment is { IsShortfallOpen: true } shortfall)
        {
            shortfall.CloseShortfall();
        }
        else if (screen.Completion is { IsSharePromptOpen: true } share)
        {
            share.CloseSharePrompt();
        }
        else if (!screen.IsApprovalOpen && screen.SalespersonModal is { IsOpen: true } person)
        {
            person.Dismiss();
            FocusEntry();
        }
        else if (screen.IsCustomerQuickAddOpen)
        {
            screen.CancelQuickAddCustomer();
        }
        else if (!VariantFilterCleared(screen))
        {
            // A filter the operator has typed into is stepped back out of
            // before anything else is closed.
            if (!screen.IsGuideOpen || !screen.Guide.HandleEscape())
            {
                screen.Escape();
            }
        }
        // Escape is marked handled whichever branch ran, so it never reaches controls outside the
        // modal layer.
        e.Handled = true;
    }

    private void OnShortfallRetrySelected(object? sender, PointerPressedEventArgs e)
    {
        // A click on a row moves the highlight to it, as Up/Down do.
        if (Screen?.Payment is { IsShortfallSplitHighlighted: true } payment)
        {
            payment.MoveShortfallSelection();
        }
        e.Handled = true;
    }

    private void OnShortfallSplitSelected(object? sender, PointerPressedEventArgs e)
    {
        if (Screen?.Payment is { IsShortfallSplitHighlighted: false } payment)
        {
            payment.MoveShortfallSelection();
        }
        e.Handled = true;
    }

    private void OnShortfallBack(object? sender, RoutedEventArgs e) =>
        Screen?.Payment?.CloseShortfall();

    private void OnShortfallContinue(object? sender, RoutedEventArgs e) =>
        Screen?.Payment?.PerformShortfallChoice();

    private void OnSharePhoneSelected(object? sender, PointerPressedEventArgs e)
    {
        // The row's Tag carries its index. A row without an int Tag selects nothing but still
        // consumes the press.
        if (sender is Control { Tag: int index })
        {
            Screen?.Completion?.SelectShareNumber(index);
        }
        e.Handled = true;
    }

    private void OnShareCancel(object? sender, RoutedEventArgs e) =>
        Screen?.Completion?.CloseSharePrompt();

    private void OnShareSend(object? sender, RoutedEventArgs e)
    {
        if (Screen?.Completion is {} completion) Observe(completion.PerformShareAsync());
    }

    private void OnConfirmChosen(object? sender, RoutedEventArgs e)
    {
        if (Screen?.Confirm.Prompt is {} prompt) Observe(prompt.ConfirmAsync());
    }

    private void OnConfirmPrintChosen(object? sender, RoutedEventArgs e)
    {
        if (Screen?.Confirm.Prompt is {} prompt) Observe(prompt.ConfirmAndPrintAsync());
    }

    private void OnConfirmCancelled(object? sender, RoutedEventArgs e) =>
        Screen?.Confirm.Prompt?.Cancel();

    private void OnModalKeyObserved(object? sender, RoutedEventArgs e) => Screen?.NoteActivity();

    private void OnModalActionRequested(object? sender, ModalActionEventArgs e)
    {
        // With no view-model the action is left unhandled and may bubble on.
        if (Screen is not { } screen) return;
        switch (e.Action)
        {
            case "SubmitQuantity":
                screen.SubmitQuantity();
                break;
            // Up moves by -1 and Down by +1 in every list below.
            case "MoveDiscountUp":
                screen.MoveDiscountSelection(-1);
                break;
            case "MoveDiscountDown":
                screen.MoveDiscountSelection(1);
                break;
            case "ConfirmDiscount":
                Observe(screen.PerformHighlightedDiscountChoiceAsync());
                break;
            case "ConfirmLineQuantity":
                Observe(screen.ConfirmLineQuantityAsync());
                break;
            case "ConfirmOtherItem":
                // Enter in "other item" walks name, price, quantity before confirming, instead of
                // confirming straight away.
                AdvanceOtherItem(screen);
                break;
            case "FindAddKeep":
                screen.FindProduct?.Add(true);
                break;
            case "MoveSalespersonUp":
                screen.SalespersonModal?.Move(-1);
                break;
            case "MoveSalespersonDown":
                screen.SalespersonModal?.Move(1);
                break;
            case "ChooseSalesperson":
                screen.SalespersonModal?.Enter();
                FocusEntry();
                break;
            case "RemoveSalesperson":
                screen.SalespersonModal?.Remove();
                FocusEntry();
                break;
            case "MoveConfirmSelection":
                screen.Confirm.Prompt?.MoveSelection(1);
                break;
            case "MoveConfirmSelectionUp":
                screen.Confirm.Prompt?.MoveSelection(-1);
                break;
            case "PerformConfirmChoice":
                if (screen.Confirm.Prompt is {} prompt)
                {
                    Observe(prompt.PerformHighlightedAsync());
                }
                break;
            case "MoveShortfallSelection":
                screen.Payment?.MoveShortfallSelection();
                break;
            case "PerformShortfallChoice":
                screen.Payment?.PerformShortfallChoice();
                break;
            case "MoveShareUp":
                screen.Completion?.MoveShareSelection(-1);
                break;
            case "MoveShareDown":
                screen.Completion?.MoveShareSelection(1);
                break;
            case "PerformShare":
                if (screen.Completion is {} completion) Observe(completion.PerformShareAsync());
                break;
            case "MovePriceUp":
                screen.MovePriceSelection(-1);
                break;
            case "MovePriceDown":
                screen.MovePriceSelection(1);
                break;
            case "PerformPriceChoice":
                Observe(screen.PerformHighlightedPriceChoiceAsync());
                break;
            case "MoveCustomerUp":
                screen.MoveCustomerSelection(-1);
                break;
            case "MoveCustomerDown":
                screen.MoveCustomerSelection(1);
                break;
            case "ChooseCustomer":
                screen.ChooseSelectedCustomer();
                break;
            // Enter on a focused button is that button's own, as the program's other Enter keys leave it: Cancel cancels.
            case "EnterQuickAddCustomer" when TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Button button:
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                break;
            case "EnterQuickAddCustomer":
            case "SaveQuickAddCustomer":
                _ = screen.CreateCustomerFromSearchAsync();
                break;
            case "RemoveCustomerFromPicker":
                if (screen.CanRemoveCustomer)
                {
                    screen.ChooseAnonymousCustomer();
                }
                break;
            case "MoveHeldUp":
                MoveHeldSelection(-1);
                break;
            case "MoveHeldDown":
                MoveHeldSelection(1);
                break;
            case "ChooseHeld":
                ChooseSelectedHeld(screen);
                break;
            case "ClearAllHeld":
                screen.AskToClearAllHeldBaskets();
                break;
            case "TradeInEnter":
                screen.TradeInModal?.Enter();
                break;
            case "TradeInUp":
                screen.TradeInModal?.Move(-1);
                break;
            case "TradeInDown":
                screen.TradeInModal?.Move(1);
                break;
            // More actions opens the shortcut guide, which steps through its groups; it has no
            // entry of its own to run, so no key claims a run here.
            case "MoveMoreActionUp":
                screen.Guide.SelectPreviousGroup();
                break;
            case "MoveMoreActionDown":
                screen.Guide.SelectNextGroup();
                break;
            case "MoveReturnReasonUp":
                screen.ReturnFlow?.MoveReasonOption(-1);
                break;
            case "MoveReturnReasonDown":
                screen.ReturnFlow?.MoveReasonOption(1);
                break;
            case "ChooseReturnReason":
                screen.ReturnFlow?.ChooseReasonOption();
                break;
            default:
                // Every action string a modal can send needs an arm here. One without an arm
                // throws instead of being silently dropped, so a new modal key must be added here
                // alongside its binding.
                throw new InvalidOperationException(
                    $"A modal claimed a key for '{e.Action}', which no arm of this switch performs.");
        }
        // The key is marked handled after any arm, including arms whose target was null and did
        // nothing.
        e.Handled = true;
    }

    /// <summary>Moves the held-basket highlight by <paramref name="delta"/>, staying within the list.</summary>
    private void MoveHeldSelection(int delta)
    {
        if (HeldItems.ItemCount == 0) return;
        HeldItems.SelectedIndex = Math.Clamp(HeldItems.SelectedIndex + delta, 0, HeldItems.ItemCount - 1);
        HeldItems.ScrollIntoView(HeldItems.SelectedIndex);
    }

    /// <summary>Resumes the highlighted held basket, when one is highlighted.</summary>
    private static void ChooseSelectedHeld(SalesViewModel screen, HeldBasketViewModel? chosen)
    {
        if (chosen is { } basket) screen.ResumeHeldBasket(basket.Uid);
    }

    private void ChooseSelectedHeld(SalesViewModel screen) =>
        ChooseSelectedHeld(screen, HeldItems.SelectedItem as HeldBasketViewModel?);

    /// <summary>
    /// Carries keyboard focus to the control a capture calls for, the
    /// moment the matching capture appears — exactly one lands at a
    /// time, so the kind's name lets the method find it with no
    /// bookkeeping.
    /// </summary>
    private void OnCaptureOpened(object? sender, CartCaptureKind capture)
    {
        // Deferred to Loaded priority so the capture that just opened has been attached and laid
        // out before it is searched for. A synchronous search could miss it or find it not yet
        // visible.
        Dispatcher.UIThread.Post(() =>
        {
            switch (capture)
            {
                case CartCaptureKind.Quantity:
                    // The visibility check means a capture that is present but hidden never takes
                    // focus.
                    if (Captured<AffixBox>("QuantityAmountBox") is { IsVisible: true } qty &&
                        qty.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } qtyText)
                    {
                        qtyText.Focus();
                        qtyText.SelectAll();
                    }
                    break;
                case CartCaptureKind.LinePrice:
                    // The price capture's visible entry is inside the
                    // `AffixBox`, one level deeper than the other fields'.
                    if (Captured<AffixBox>("PriceBox") is { IsVisible: true } priceBox &&
                        priceBox.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } priceText)
                    {
                        priceText.Focus();
                        priceText.SelectAll();
                    }
                    break;
                case CartCaptureKind.LineQuantity:
                    if (Captured<TextBox>("LineQuantityBox") is { IsVisible: true } line)
                    {
                        line.Focus();
                        line.SelectAll();
                    }
                    break;
                case CartCaptureKind.LineDiscount:
                    if (Captured<AffixBox>("DiscountBox") is { IsVisible: true } discount &&
                        discount.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } discountText)
                    {
                        discountText.Focus();
                        discountText.SelectAll();
                    }
                    break;
                // These captures get no focus move here; focus stays where it was.
                case CartCaptureKind.Batch:
                case CartCaptureKind.Variant:
                case CartCaptureKind.Serial:
                    break;
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Scrolls the cart to a line's row whenever it changes and arms the
    /// clock the marker clears on — unless the view is hidden by its
    /// host, where the marker is cleared at once instead.
    /// </summary>
    private void OnLineChangedRecently(object? sender, int row)
    {
        this.FindControl<ListBox>("CartLines")?.ScrollIntoView(row);
        // While hidden no timer runs, so a marker cannot outlive the hidden period waiting for a
        // tick.
        if (hiddenByHost)
        {
            recentTimer?.Stop();
            Screen?.ClearRecentLine();
            return;
        }
        // One timer is reused for every change.
        recentTimer ??= new DispatcherTimer(DispatcherPriority.Background);
        // Stopping first makes each new change restart the full duration instead of keeping the
        // earlier deadline.
        recentTimer.Stop();
        // Removing before adding keeps exactly one Tick subscription, however many changes arrive.
        recentTimer.Tick -= OnRecentLineElapsed;
        recentTimer.Tick += OnRecentLineElapsed;
        recentTimer.Interval = SalesViewModel.RecentLineDuration;
        recentTimer.Start();
    }

    private void OnRecentLineElapsed(object? sender, EventArgs e)
    {
        recentTimer?.Stop();
        Screen?.ClearRecentLine();
    }

    /// <summary>
    /// SingleOrDefault throws if two descendants share the name. This relies on only one capture
    /// with a given control name being in the tree at a time.
    /// </summary>
    private T? Captured<T>(string name) where T : Control =>
        this.GetVisualDescendants().OfType<T>().SingleOrDefault(control => control.Name == name);

    /// <summary>
    /// The one inertness rule for the cart behind a step surface: while
    /// payment, completion or the return flow is open the cart's whole
    /// layer is hidden, so tab order and hit-testing cannot reach it.
    /// </summary>
    private void SyncCartInertness()
    {
        if (this.FindControl<Control>("CartLayer") is not { } cart || Screen is not { } screen)
        {
            return;
        }
        // Hidden rather than disabled, so the cart drops out of both tab order and hit-testing
        // while a step surface covers it.
        cart.IsVisible = !screen.IsPaymentOpen && !screen.IsCompletionOpen && !screen.IsReturnFlowOpen;
        // Focus is reasserted inside the view after the surface change
        // has been laid out.
        Dispatcher.UIThread.Post(EnsureFocusInside, DispatcherPriority.Input);
    }

    private void OnPaymentSurfaceChanged(object? sender, EventArgs e)
    {
        SyncCartInertness();
        if (this.FindControl<ContentControl>("PaymentHost") is not { } host)
        {
            return;
        }
        if (Screen?.Payment is not { } step)
        {
            // The surface is closed but the kept view stays; the next
            // open shows it again.
            paymentView?.Release();
            return;
        }
        // Built once and kept. Later opens only call Show on the same instance.
        paymentView ??= KeepPaymentView(host);
        paymentView.Show(step);
    }

    private PaymentView KeepPaymentView(ContentControl host)
    {
        // Handlers are added only here, and this runs only while paymentView is null, so each is
        // attached once.
        var view = PaymentView.Kept();
        // The view's bubbling requests are forwarded to the same
        // view-model commands the cart uses.
        view.AddHandler(SalesStepSurface.BackRequestedEvent, OnStepBackRequested);
        view.AddHandler(PaymentView.DiscountRequestedEvent, OnStepDiscountRequested);
        view.AddHandler(PaymentView.CustomerRequestedEvent, OnStepCustomerRequested);
        host.Content = view;
        return view;
    }

    /// <summary>
    /// Builds the payment view in an idle moment two seconds later, so
    /// opening payment does not pay for it. Skipped if payment is
    /// already open by then.
    /// </summary>
    private void SchedulePaymentWarm()
    {
        if (paymentWarmScheduled || Screen is null)
        {
            return;
        }
        // While the flag is set no second warm-up timer is scheduled.
        paymentWarmScheduled = true;
        DispatcherTimer.RunOnce(() =>
        {
            // Checked again when the timer fires, since payment may have opened during the two
            // seconds.
            if (Screen is { IsPaymentOpen: false } &&
                this.FindControl<ContentControl>("PaymentHost") is { } host)
            {
                paymentView ??= KeepPaymentView(host);
                // With no top level yet, Warm receives an empty size.
                paymentView.Warm(TopLevel.GetTopLevel(this)?.ClientSize ?? default);
            }
        }, TimeSpan.FromSeconds(2), DispatcherPriority.Background);
    }

    /// <summary>
    /// Lays out the trade-in surface in the same idle window the payment
    /// surface warms in, at the window's own size. Skipped if the
    /// trade-in is already open by then or the window has no size yet.
    /// </summary>
    private void ScheduleTradeInWarm()
    {
        if (tradeInWarmScheduled || Screen?.TradeInModal is null)
        {
            return;
        }
        tradeInWarmScheduled = true;
        DispatcherTimer.RunOnce(() =>
        {
            // A zero or missing window size skips the warm-up, since measuring at no size would
            // not lay out the real surface.
            if (Screen?.TradeInModal is { IsOpen: false } &&
                this.FindControl<ContentControl>("TradeInHost") is { } host &&
                TopLevel.GetTopLevel(this)?.ClientSize is { Width: > 0, Height: > 0 } size)
            {
                // Measure and Arrange are run by hand so the trade-in layout cost is paid now, not
                // when it first opens.
                host.Measure(size);
                host.Arrange(new Rect(size));
            }
        }, TimeSpan.FromSeconds(2), DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps the find-product view for the whole session, built once on
    /// first need.
    /// </summary>
    private void OnFindProductOpening(object? sender, EventArgs e) => KeepFindProduct();

    private FindProductWindowView? KeepFindProduct()
    {
        // Once built, the same instance is returned for the rest of the view's life.
        if (findProductWindow is not null)
        {
            return findProductWindow;
        }
        // With no search view-model or no host, null is returned and nothing is cached, so a later
        // call tries again.
        if (Screen?.FindProduct is not { } search ||
            this.FindControl<ContentControl>("FindProductHost") is not { } host)
        {
            return null;
        }
        findProductWindow = FindProductWindowView.Kept(search);
        host.Content = findProductWindow;
        return findProductWindow;
    }

    /// <summary>
    /// Same shape `SchedulePaymentWarm` uses for the payment surface,
    /// for the find-product view.
    /// </summary>
    private void ScheduleFindProductWarm()
    {
        if (findProductWarmScheduled || Screen?.FindProduct is null)
        {
            return;
        }
        findProductWarmScheduled = true;
        DispatcherTimer.RunOnce(() =>
        {
            // KeepFindProduct may build the view here, so the first real open finds it already
            // hosted.
            if (Screen is { IsFindProductOpen: false } && KeepFindProduct() is { } host)
            {
                host.Warm(TopLevel.GetTopLevel(this)?.ClientSize);
            }
        }, TimeSpan.FromSeconds(2), DispatcherPriority.Background);
    }

    /// <summary>Requests from inside the step run the same commands as
    /// from the cart.</summary>
    private void OnStepCustomerRequested(object? sender, RoutedEventArgs e) =>
        Screen?.RequestCommand(SalesCommand.SelectCustomer);

    private void OnStepBackRequested(object? sender, RoutedEventArgs e) =>
        Screen?.Escape();

    /// <summary>
    /// The discount request from inside the step resolves through the
    /// keyboard's own chord for opening the bill discount.
    /// </summary>
    private void OnStepDiscountRequested(object? sender, RoutedEventArgs e)
    {
        if (Screen is { } screen)
        {
            // Goes through the bill discount command, so a step's discount request does whatever
            // the bill discount key does.
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
        }
    }

    private void OnCompletionSurfaceChanged(object? sender, EventArgs e)
    {
        SyncCartInertness();
        if (this.FindControl<ContentControl>("CompletionHost") is not { } host)
        {
            return;
        }
        if (Screen?.Completion is not { } step)
        {
            // A closed completion leaves the host empty rather than keeping a view.
            host.Content = null;
            return;
        }
        // Unlike payment, a new completion view is built on every change, and the host's old
        // content is replaced.
        var view = new CompletionView(step);
        view.NewSaleRequested += OnNewSaleRequested;
        host.Content = view;
        // The cart's entry is hidden now, so the keys go to the completion's rail.
        Dispatcher.UIThread.Post(() => view.NewSaleButton.Focus(), DispatcherPriority.Loaded);
    }
}
