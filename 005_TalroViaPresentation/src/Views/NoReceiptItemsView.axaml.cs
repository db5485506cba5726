/*
 * Code-behind that passes scan-field keys, pointer presses and button clicks to the
 * NoReceiptItemsViewModel found in DataContext, and moves keyboard focus when that model's
 * IsEditing value flips. Typing in the search restarts a 250 ms timer, so a search runs only after
 * a pause; Enter stops the timer and submits at once. Whenever DataContext changes, the view
 * detaches from the previous model's PropertyChanged and LookupUnresolved events and attaches to
 * the new model's.
 */
using Avalonia.VisualTree;
using System.Linq;
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class NoReceiptItemsView : UserControl
{
    static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Debounce timer for the search. Each text change restarts it, and its tick stops it, so it
    /// fires at most once per pause in typing.
    /// </summary>
    readonly DispatcherTimer searchTimer;

    /// <summary>
    /// Last IsEditing value seen, so only true/false transitions act. It starts false, which
    /// matches a model that is not editing.
    /// </summary>
    bool wasEditing;

    /// <summary>
    /// Model whose events are attached, kept separately because DataContext already holds the new
    /// value by the time detaching is needed.
    /// </summary>
    NoReceiptItemsViewModel? subscribed;

    public NoReceiptItemsView()
    {
        InitializeComponent();
        LotItems.ItemTemplate = LotTemplate;
        // Tunnelling, as the counter's search does, so Enter and the arrows reach the search before its box.
        NoReceiptScanBox.AddHandler(KeyDownEvent, OnScanKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
        searchTimer = new DispatcherTimer { Interval = SearchDelay };
        searchTimer.Tick += OnSearchTimer;
    }

    NoReceiptItemsViewModel? Items => DataContext as NoReceiptItemsViewModel;

    void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (subscribed is { } old)
        {
            old.PropertyChanged -= OnItemsChanged;
            old.LookupUnresolved -= OnLookupUnresolved;
        }
        subscribed = Items;
        if (Items is { } items)
        {
            items.PropertyChanged += OnItemsChanged;
            items.LookupUnresolved += OnLookupUnresolved;
        }
    }

    /// <summary>
    /// An edit opening puts the keyboard in the edit box with its text selected; an edit closing gives it back to the
    /// scan field. Only the edges act.
    /// </summary>
    void OnItemsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty PropertyName means all properties may have changed, so those
        // notifications also re-check IsEditing.
        if (e.PropertyName is not (nameof(NoReceiptItemsViewModel.IsEditing) or null or "") || Items is not { } items)
        {
            return;
        }

        var editing = items.IsEditing;
        if (editing == wasEditing)
        {
            return;
        }

        wasEditing = editing;
        if (!editing)
        {
            FocusScan();
            return;
        }

        // Posted at Loaded priority so the edit box, shown through bindings, is in the visual tree
        // and visible before it is searched for; if it is not found, focus stays where it is.
        Dispatcher.UIThread.Post(() =>
        {
            if (this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(box => box.Name == "NoReceiptEditBox" && box.IsEffectivelyVisible) is { } box)
            {
                box.Focus();
                box.SelectAll();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Enter adds the highlighted hit (or searches what was typed since); the arrows move the highlight.</summary>
    void OnScanKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys with any modifier go to the box unhandled.
        if (Items is not { } items || e.KeyModifiers is not KeyModifiers.None) return;
        if (e.Key is Key.Enter)
        {
            // Stopping the timer keeps a pending debounced search from running after the submit.
            searchTimer.Stop();
            items.Submit();
            e.Handled = true;
        }
        else if (e.Key is Key.Up or Key.Down)
        {
            // Handled only when MoveHit reports a move; otherwise the arrow continues to the box.
            e.Handled = items.MoveHit(e.Key is Key.Up ? -1 : 1);
        }
    }

    void OnLookupUnresolved(object? sender, System.EventArgs e) =>
        ScanSound.ReportIfScanned(this, ProductEntryOutcome.AwaitingInput);

    public void FocusScan()
    {
        // Posted rather than run directly, so focus moves after the current event finishes. A
        // missing scan field is skipped through the null check.
        Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<ScanField>("NoReceiptScanBox")?.FocusInput();
        }, DispatcherPriority.Input);
    }

    void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Stop then Start resets the interval. For example, keystrokes 100 ms apart keep
        // postponing the tick until 250 ms pass without typing.
        searchTimer.Stop();
        searchTimer.Start();
    }

    void OnSearchTimer(object? sender, System.EventArgs e)
    {
        searchTimer.Stop();
        var items = Items;

        // Empty or whitespace-only terms trigger no search.
        if (items is { } && items.SearchTerm.Trim().Length > 0)
            items.SearchNow();
    }

    void OnHitPressed(object? sender, PointerPressedEventArgs e)
    {
        // The hit's index comes from the template through Tag; any other sender or tag leaves the
        // event unhandled.
        if (sender is Control control && control.Tag is int index && Items is { } items)
        {
            items.AddAt(index);
            e.Handled = true;
        }
    }

    void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Rows carry their Guid id in Tag rather than a position.
        if (sender is Control control && control.Tag is Guid rowId && Items is { } items)
        {
            items.FocusRow(rowId);
            e.Handled = true;
        }
    }

    void OnDeviceAction(object? sender, RoutedEventArgs e) =>
        Items?.ActOnDevice();

    void OnQuantity(object? sender, RoutedEventArgs e) =>
        Items?.EditQuantity();

    void OnRefundPrice(object? sender, RoutedEventArgs e) =>
        Items?.EditPrice();

    void OnReason(object? sender, RoutedEventArgs e) =>
        Items?.ChangeReason();

    void OnLot(object? sender, RoutedEventArgs e) =>
        Items?.ChangeLot();

    void OnDelete(object? sender, RoutedEventArgs e) =>
        Items?.DeleteFocused();

    void OnApplyEdit(object? sender, RoutedEventArgs e) =>
        Items?.ApplyEdit();

    void OnCancelEdit(object? sender, RoutedEventArgs e) =>
        Items?.CancelEdit();

    void OnLotPressed(object? sender, PointerPressedEventArgs e)
    {
        // Lot entries carry their index in Tag, the same way search hits do.
        if (sender is Control control && control.Tag is int index && Items is { } items)
        {
            items.ChooseLotAt(index);
            e.Handled = true;
        }
    }

    void OnLotCancel(object? sender, RoutedEventArgs e) =>
        Items?.CancelLot();

    void OnLotChoose(object? sender, RoutedEventArgs e) =>
        Items?.ChooseLot();
}
