using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The page for buying devices with their serials — header, a product-search row, one
/// section per product being bought, the bill card (seller, CNIC note, paid box, owed line),
/// an explanatory notice when needed, and the action bar. Code-behind is navigation, the
/// confirm's ⏎ guard, the paste check and the first-not-ready jump.
/// </summary>
[EditionFeature(Feature.Serials)]
public sealed partial class AddSerialsView : UserControl
{
    /// <summary>Milliseconds after the confirm panel opens during which ⏎ is swallowed — the
    /// press that summoned it can still be travelling.</summary>
    public const int ConfirmEnterGuardMilliseconds = 400;

    private AddSerialsViewModel? watched;
    private long payOpenedAt;
    private bool payWasOpen;

    public AddSerialsView()
    {
        InitializeComponent();
        // Tunnelling sees the page's keys before the focused box, so the confirm guard and the paste check run first.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) => Watch();
    }

    private AddSerialsViewModel? Model => DataContext as AddSerialsViewModel;

    /// <summary>The payment was declined: the confirm closed, so the keyboard goes back to the page's post button.</summary>
    private void OnPaymentDeclined(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => PageScroller.Focus(), DispatcherPriority.Loaded);

    /// <summary>The new-customer sheet opened: its name box takes the keyboard once it is laid out.</summary>
    private void OnCustomerOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
            this.GetVisualDescendants().OfType<ValidatedTextBox>()
                .FirstOrDefault(box => box.IsEffectivelyVisible && Model?.Buying is { } buying && ReferenceEquals(box.Field, buying.Customer.NameField))
                ?.Focus(),
            DispatcherPriority.Loaded);

    /// <summary>
    /// Shows a parked field: its section's view scrolls into the page (centred when asked) and the field — or, for a
    /// collapsed group, the section — takes the keyboard.
    /// </summary>
    private void Reveal(DeviceSectionRevealedEventArgs e)
    {
        var section = this.GetVisualDescendants().OfType<DeviceProductSectionView>()
            .FirstOrDefault(view => ReferenceEquals(view.DataContext, e.Section));
        if (section is null)
        {
            return;
        }

        Control target = section;
        if (e.Field is { } field
            && section.GetVisualDescendants().OfType<ValidatedTextBox>().FirstOrDefault(box => ReferenceEquals(box.Field, field)) is { } box)
        {
            target = box;
        }

        target.BringIntoView();
        if (e.BringIntoView && PageScroller.Content is Visual content && target.TranslatePoint(default, content) is { } top)
        {
            var centred = top.Y - (PageScroller.Viewport.Height - target.Bounds.Height) / 2;
            PageScroller.Offset = new Vector(PageScroller.Offset.X, Math.Max(0, centred));
        }

        target.Focus();
    }

    /// <summary>Whether a confirm opened at <paramref name="openedAt"/> is still in its
    /// keypress-lands-here window, measured on the stopwatch clock.</summary>
    public static bool IsInsideConfirmGuard(long openedAt, long now) =>
        Stopwatch.GetElapsedTime(openedAt, now) < TimeSpan.FromMilliseconds(ConfirmEnterGuardMilliseconds);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // A key already handled further down, or a view with no bound model, is left entirely
        // alone.
        if (e.Handled || Model is not { } model)
        {
            return;
        }
        // While the confirm is open, no other page shortcut or paste check runs; every key returns
        // here, and only an early ⏎ is swallowed.
        if (model.IsPayOpen)
        {
            // The press that opened the confirm may still be travelling. Swallow a ⏎
            // landing inside the guard window; let the next one through.
            if (e.Key == Key.Enter && IsInsideConfirmGuard(payOpenedAt, Stopwatch.GetTimestamp()))
            {
                e.Handled = true;
            }
            return;
        }
        // While no customer sheet or dialog is open, the page's shortcut is taken here and
        // every device group checks for pasted serials.
        if (IsEffectivelyVisible
            && model.Buying is not { Customer.IsOpen: true }
            && model.PageKeys.Matches(SalesCommand.DeviceCheck, e)
            && !model.IsAnyDialogOpen)
        {
            // The shortcut is consumed even when no device group exists, so it never reaches other
            // handlers while this page is in front.
            e.Handled = true;
            // Walks the live visual tree on every press, so only groups currently realized in the
            // tree have CheckPaste called on them.
            foreach (var group in this.GetVisualDescendants().OfType<DeviceGroupView>())
            {
                group.CheckPaste();
            }
        }
    }

    /// <summary>Moves the subscriptions over whenever the bound model changes.</summary>
    private void Watch()
    {
        if (ReferenceEquals(watched, Model))
        {
            return;
        }
        // Unhook the old model first so a model that is no longer bound cannot keep driving this
        // view or keep it alive through its events.
        if (watched is not null)
        {
            watched.SectionRevealed -= OnSectionRevealed;
            watched.PaymentDeclined -= OnPaymentDeclined;
            watched.PropertyChanged -= OnModelChanged;
            // The customer sheet is hooked only when Buying exists at bind time; a Buying that
            // appears later is never subscribed here.
            if (watched.Buying is not null)
            {
                watched.Buying.Customer.Opened -= OnCustomerOpened;
            }
        }
        // Re-subscribing to the same model would double every handler, so a model that is already
        // bound is left alone and the method returns.
        watched = Model;
        // A freshly bound model counts the confirm closed — a reused model opening its
        // confirm again must re-arm the guard.
        payWasOpen = false;
        if (watched is not null)
        {
            watched.SectionRevealed += OnSectionRevealed;
            watched.PaymentDeclined += OnPaymentDeclined;
            watched.PropertyChanged += OnModelChanged;
            if (watched.Buying is not null)
            {
                watched.Buying.Customer.Opened += OnCustomerOpened;
            }
        }
    }

    private void OnLeave(object? sender, RoutedEventArgs e) => Model?.RequestLeave();

    private void OnPost(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            SerialNumbersPageView.Observe(model.RequestPostAsync(default));
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AddSerialsViewModel.IsPayOpen))
        {
            return;
        }
        // The timestamp is taken only on the closed-to-open edge, so repeated IsPayOpen
        // notifications while the confirm is already open do not restart the ⏎ guard window.
        var open = Model?.IsPayOpen == true;
        if (open && !payWasOpen)
        {
            payOpenedAt = Stopwatch.GetTimestamp();
            // Focus the confirm's own button once layout has settled; the guard above
            // swallows ⏎ until the press that opened it has passed.
            Dispatcher.UIThread.Post(() => PayDialog.FocusConfirm(), DispatcherPriority.Loaded);
        }
        payWasOpen = open;
    }

    /// <summary>Clears the picker and adds the picked product; observed so a failure
    /// surfaces rather than vanishing.</summary>
    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }
        // The picker is cleared before the add is awaited, so it empties at once even if adding
        // the product later fails.
        ProductPicker.ClearSelection();
        SerialNumbersPageView.Observe(model.AddProductAsync(e.Pick));
    }

    private void OnSectionRevealed(object? sender, DeviceSectionRevealedEventArgs e)
    {
        // Posted at Loaded priority so the revealed section has been laid out before Reveal
        // scrolls or focuses it; called at once, it could target a section with no size yet.
        Dispatcher.UIThread.Post(() => Reveal(e), DispatcherPriority.Loaded);
    }

    private void OnShowFirstNotReady(object? sender, RoutedEventArgs e) =>
        Model?.ShowFirstNotReady();

    private void OnDismissRequested(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    /// <summary>
    /// ActionQuery is null when the sender is not a PickerBox, and that null is passed through to
    /// the request.
    /// </summary>
    private void OnNewSupplier(object? sender, EventArgs e) =>
        Model?.Buying?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);

    private void OnNewCustomer(object? sender, EventArgs e) =>
        Model?.Buying?.RequestAddCustomer((sender as PickerBox)?.ActionQuery);

    private void OnEditSeller(object? sender, RoutedEventArgs e)
    {
        if (Model?.Buying is { } buying)
        {
            SerialNumbersPageView.Observe(buying.EditSellerAsync());
        }
    }

    private void OnCustomerCancel(object? sender, RoutedEventArgs e) => Model?.Buying?.Customer.Close();

    /// <summary>The sheet's save; observed so a failure surfaces rather than vanishing.</summary>
    private void OnCustomerAdd(object? sender, RoutedEventArgs e)
    {
        if (Model?.Buying is { } buying)
        {
            SerialNumbersPageView.Observe(buying.Customer.SubmitAsync(default));
        }
    }
}
