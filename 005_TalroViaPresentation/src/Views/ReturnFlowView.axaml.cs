/*
 * Connects the return flow screen to a ReturnFlowViewModel held as its DataContext. Clicks,
 * pointer presses and keys become calls on that model. The view watches the model's
 * PropertyChanged events and responds by moving keyboard focus and scrolling the highlighted rows
 * into view. Most of that work is posted to the dispatcher so it runs after layout has built the
 * row containers. Search typing is debounced by a timer that calls SearchNow, and focusing a
 * line's device-code box is retried over later layout passes until the box exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Avalonia.Media;

using Avalonia.Threading;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

public sealed partial class ReturnFlowView : UserControl
{
    /// <summary>
    /// Quiet period after the last keystroke before a search runs.
    /// </summary>
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(300);
    private readonly DispatcherTimer searchTimer;
    /// <summary>
    /// Last step and picker state seen by OnFlowChanged, so focus moves only when they actually
    /// change; lastStep starts at the enum's default value, so a first step equal to that value
    /// causes no focus move from OnFlowChanged.
    /// </summary>
    private ReturnFlowStep lastStep;
    private bool lastPickerOpen;
    /// <summary>
    /// The model whose PropertyChanged is hooked, kept so that exact handler can be removed when
    /// the DataContext changes.
    /// </summary>
    private ReturnFlowViewModel? watched;

    public ReturnFlowView()
    {
        InitializeComponent();
        searchTimer = new DispatcherTimer { Interval = SearchDelay };
        searchTimer.Tick += OnSearchTimer;
        AttachedToVisualTree += OnAttachedToTree;
        // The old flow is unhooked before the new one is hooked, so a replaced flow no longer moves focus here.
        DataContextChanged += (_, _) =>
        {
            if (watched is not null)
            {
                watched.PropertyChanged -= OnFlowChanged;
            }

            watched = Flow;
            if (watched is not null)
            {
                watched.PropertyChanged += OnFlowChanged;
            }
        };
    }

    /// <summary>A reason row runs the same choice the keys make, at its place in the list.</summary>
    private void OnReasonChosen(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ReturnReasonOptionViewModel option } && Flow is { } flow)
        {
            // The row's option is located by position in a snapshot of ReasonOptions using its
            // equality; an option not in the list gives -1.
            flow.ChooseReasonAt(flow.ReasonOptions.ToList().IndexOf(option));
        }
    }

    private void OnFlowChanged(object? sender, PropertyChangedEventArgs e)
    {
        var flow = Flow;
        if (flow is null)
        {
            return;
        }

        // A null or empty property name means every property may have changed, so scrolling and
        // focus are both rechecked.
        if (e.PropertyName is null or ""
            or nameof(ReturnFlowViewModel.SelectedMatchIndex)
            or nameof(ReturnFlowViewModel.FocusedLineIndex))
        {
            KeepHighlightInView();
            KeepKeyboardInside();
        }

        // Only closing the picker returns focus to the step; opening it leaves focus to the
        // picker.
        if (flow.IsReasonPickerOpen != lastPickerOpen)
        {
            lastPickerOpen = flow.IsReasonPickerOpen;
            if (!lastPickerOpen)
            {
                FocusStep();
            }
        }

        // A closed picker and a changed step can both call FocusStep in the same event.
        if (flow.Step == lastStep)
        {
            return;
        }

        lastStep = flow.Step;
        FocusStep();
    }

private void KeepHighlightInView()
    {
        // Background priority runs this after layout, when the list containers for the indexes
        // exist and have bounds.
        Dispatcher.UIThread.Post(() =>
        {
            if (Flow is not { IsSurfaceVisible: true } flow || flow.IsReasonPickerOpen)
            {
                return;
            }

            // The highlighted line's row is the container of the focused line in the line list.
            var row = this.FindControl<ItemsControl>("LineList")?.ContainerFromIndex(flow.FocusedLineIndex);

            var lineScroller = this.FindControl<ScrollViewer>("LineScroller");
            // A row with zero height has not been measured yet, so its position would be wrong.
            if (row is not null && lineScroller is not null && row.Bounds.Height > 0)
            {
                KeepVisible(lineScroller, row);
            }

            // The match list is scrolled only when it is visible and its content is taller than
            // the viewport, to the row of the selected match.
            if (this.FindControl<ScrollViewer>("MatchScroller") is { } matches
                && matches.IsVisible
                && matches.Extent.Height > matches.Viewport.Height
                && this.FindControl<ItemsControl>("MatchList")?.ContainerFromIndex(flow.SelectedMatchIndex) is { } match)
            {
                KeepVisible(matches, match);
            }
        }, DispatcherPriority.Background);
    }

    private void KeepKeyboardInside()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (Flow is { IsSurfaceVisible: true } flow && !flow.IsReasonPickerOpen)
            {
                // Focus is restored only when nothing has it, so an element the user focused is
                // never taken over.
                var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                if (focused is null)
                {
                    FocusStep();
                }
            }
        }, DispatcherPriority.Background);
    }

        public void FocusStep()
    {
        if (Flow is { IsFindStep: true })
        {
            FocusSearch();
            return;
        }

        // While the reason picker is open on this step, the scan box is not focused, so focus
        // stays with the picker.
        if (Flow is { IsNoReceiptItemsStep: true } && Flow.IsReasonPickerOpen is false)
        {
            FocusNoReceiptScan();
            return;
        }

        // Input priority lets the settle step's buttons be created before the confirm button is
        // looked up.
        Dispatcher.UIThread.Post(() =>
        {
            // The method choice and the confirm share the settle step; the host closes the flow
            // itself once the return is done.
            if (Flow?.Step == ReturnFlowStep.Settle)
            {
                this.FindControl<Button>("ConfirmButton")?.Focus();
            }
        }, DispatcherPriority.Input);
    }

        private ReturnFlowViewModel? Flow => DataContext as ReturnFlowViewModel;

    public void FocusNoReceiptScan() =>
        this.FindControl<NoReceiptItemsView>("NoReceiptItemsHost")?.FocusScan();

    private void OnNoReceiptChoose(object? sender, RoutedEventArgs e) =>
        Flow?.BeginNoReceipt();

    private void OnNoReceiptCustomer(object? sender, RoutedEventArgs e) =>
        Flow?.NoReceipt?.ChooseCustomer();

    private void OnNoReceiptReview(object? sender, RoutedEventArgs e) =>
        Flow?.NoReceipt?.Review();

    public void FocusSearch() =>
        Dispatcher.UIThread.Post(() =>
            this.FindControl<ScanField>("ReturnSearchBox")?.FocusInput(),
            DispatcherPriority.Input);

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Stopping and restarting resets the interval, so the search runs 300 ms after the last
        // change: keys at 0, 100 and 250 ms give one search at about 550 ms.
        searchTimer.Stop();
        searchTimer.Start();
    }

    private void OnSwitchModeRequested(object? sender, RoutedEventArgs e)
    {
        Flow?.CycleFindMode();
        FocusSearch();
    }

    private void OnSearchTimer(object? sender, EventArgs e)
    {
        searchTimer.Stop();
        // The step and pending flag are checked again because either may have changed during the
        // delay.
        if (Flow is { IsFindStep: true, IsSearchPending: true } flow)
        {
            flow.SearchNow();
        }
    }

    private void OnMatchPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: Guid receiptUid }
            && Flow is { } flow)
        {
            flow.OpenSale(receiptUid);
            // Marking the press handled keeps it from bubbling to parent handlers.
            e.Handled = true;
        }
    }

    private void OnBackToCart(object? sender, RoutedEventArgs e) =>
        Flow?.RequestClose();

    /// <summary>Escape goes back as Back to cart does; a key a box inside took stays its own.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The base handler runs first, so a key an inner control already handled is left alone.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        Flow?.RequestClose();
    }

    private void OnLinePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: Guid lineUid }
            && Flow is { } flow)
        {
            flow.ToggleLine(lineUid);
            e.Handled = true;
        }
    }

    private void OnLineDecrease(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: Guid lineUid }
            && Flow is { } flow)
        {
            flow.AdjustLine(lineUid, -1);
            e.Handled = true;
        }
    }

    private void OnLineIncrease(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: Guid lineUid }
            && Flow is { } flow)
        {
            flow.AdjustLine(lineUid, 1);
            e.Handled = true;
        }
    }

    private void OnLineReasonPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: Guid lineUid }
            && Flow is { } flow)
        {
            flow.ChangeLineReason(lineUid);
            e.Handled = true;
        }
    }

    private void OnContinue(object? sender, RoutedEventArgs e) =>
        Flow?.Continue();

    private void OnMethodPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: int index }
            && Flow is { } flow)
        {
            flow.ChooseMethod(index);
            e.Handled = true;
        }
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) =>
        Flow?.Confirm();

    private void OnCreditCustomerClicked(object? sender, RoutedEventArgs e) =>
        Flow?.ChooseCreditCustomer();

    private void OnSearchFocusRequested(object? sender, EventArgs e) =>
        FocusSearch();

    private void OnScanFocusRequested(object? sender, EventArgs e) =>
        FocusNoReceiptScan();

    /// <summary>
    /// Four retries give up to five lookups in all.
    /// </summary>
    private void OnDeviceCodeFocusRequested(object? sender, Guid lineUid) =>
        FocusDeviceCode(lineUid, 4);

    private void OnAttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        FocusStep();

    /// <summary>Scrolls the least distance that brings the row fully into the scroller's viewport.</summary>
    private static void KeepVisible(ScrollViewer scroller, Control row)
    {
        // The row's top-left is translated into the scrolled content's coordinates; with no such
        // point, nothing scrolls.
        if (scroller.Content is not Visual content || row.TranslatePoint(default, content) is not { } top)
        {
            return;
        }

        var offset = scroller.Offset.Y;
        var bottom = top.Y + row.Bounds.Height;
        // With a viewport of 200 and an offset of 100, a row at 280 and height 40 ends at 320,
        // past 300, so the offset becomes 120. A row at 50 instead sets the offset to 50.
        if (top.Y < offset)
        {
            offset = top.Y;
        }
        else if (bottom > offset + scroller.Viewport.Height)
        {
            offset = bottom - scroller.Viewport.Height;
        }

        // The horizontal offset is kept as it is, and the vertical offset is clamped at zero.
        scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, offset));
    }

    /// <summary>
    /// Focuses the device-code box of a returning line once its row is built; a box not there yet is looked for again
    /// on the next layout pass, at most <paramref name="attempts"/> more times.
    /// </summary>
    private void FocusDeviceCode(Guid lineUid, int attempts)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A box is matched by a Guid Tag when it has one, and otherwise by the Uid of its line
            // DataContext.
            var box = this.GetVisualDescendants().OfType<DeviceCodeBox>().FirstOrDefault(candidate =>
                candidate.Tag is Guid tagged ? tagged == lineUid
                    : candidate.DataContext is ReturnLineChoiceViewModel line && line.Uid == lineUid);
            if (box is not null)
            {
                box.Focus();
            }
            else if (attempts > 0)
            {
                FocusDeviceCode(lineUid, attempts - 1);
            }
        }, DispatcherPriority.Loaded);
    }
}
