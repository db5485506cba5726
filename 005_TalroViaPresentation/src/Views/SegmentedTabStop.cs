/*
 * An attached behaviour: setting IsRoving on a ListBox always detaches first, and a value of true
 * then subscribes to container lifecycle, selection, focus, tunnelled KeyDown and per-segment
 * property changes. Each of these ends in Refresh, which gives exactly one realized segment
 * IsTabStop true, or none when no segment can take focus. Selection changes and focus gains
 * refresh at once. The other changes go through Request, which uses the RefreshPending flag so
 * that at most one posted refresh per list is waiting. Arrow, Home and End handling runs only when
 * the items panel does not implement INavigableContainer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Roving Tab stop for the segments of a <see cref="ListBox"/>: only the focused, selected or
/// first focusable segment is a Tab stop. Where the items panel does not navigate by itself,
/// Left/Right step selection and focus along flow direction and Home/End jump to the
/// first/last selectable segment. Tab and Shift+Tab stay at the shell.
/// </summary>
public static class SegmentedTabStop
{
    /// <summary>
    /// Opts a <see cref="ListBox"/> into segment-list arrows and roving Tab stop.
    /// </summary>
    public static readonly AttachedProperty<bool> IsRovingProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>(
            "IsRoving", typeof(SegmentedTabStop));

    /// <summary>
    /// Per-list marker that a refresh is already queued on the dispatcher.
    /// </summary>
    private static readonly AttachedProperty<bool> RefreshPendingProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>(
            "RefreshPending", typeof(SegmentedTabStop));

    static SegmentedTabStop()
    {
        IsRovingProperty.Changed.AddClassHandler<ListBox>(OnIsRovingChanged);
    }

    public static bool GetIsRoving(ListBox list)
    {
        ArgumentNullException.ThrowIfNull(list);
        return list.GetValue(IsRovingProperty);
    }

    public static void SetIsRoving(ListBox list, bool value)
    {
        ArgumentNullException.ThrowIfNull(list);
        list.SetValue(IsRovingProperty, value);
    }

    private static void OnIsRovingChanged(ListBox list, AvaloniaPropertyChangedEventArgs change)
    {
        // Detaching first means attaching never doubles the handlers. When the new value is false,
        // the segments are left with IsTabStop cleared.
        Detach(list);

        if (change.NewValue is bool on && on)
        {
            Attach(list);
            Request(list);
        }
    }

    private static void Attach(ListBox list)
    {
        // Only realized containers are reached here, because ContainerFromIndex gives null for the
        // others. Those are hooked later in OnContainerPrepared. Removing before adding keeps each
        // segment subscribed once.
        for (int n = 0; n < list.ItemCount; n++)
        {
            if (list.ContainerFromIndex(n) is { } segment)
            {
                segment.PropertyChanged -= OnSegmentPropertyChanged;
                segment.PropertyChanged += OnSegmentPropertyChanged;
            }
        }

        list.ContainerPrepared += OnContainerPrepared;
        list.ContainerClearing += OnContainerClearing;
        list.SelectionChanged += OnSelectionChanged;
        list.GotFocus += OnFocusChanged;
        list.LostFocus += OnFocusChanged;
        // Tunnel routing lets the arrows reach this handler before the focused item and the
        // ListBox's own key handling.
        list.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private static void Detach(ListBox list)
    {
        for (int n = 0; n < list.ItemCount; n++)
        {
            if (list.ContainerFromIndex(n) is { } segment)
            {
                segment.PropertyChanged -= OnSegmentPropertyChanged;
                // ClearValue returns IsTabStop to its default or styled value instead of leaving
                // the roving choice behind.
                segment.ClearValue(InputElement.IsTabStopProperty);
            }
        }

        list.ContainerPrepared -= OnContainerPrepared;
        list.ContainerClearing -= OnContainerClearing;
        list.SelectionChanged -= OnSelectionChanged;
        list.GotFocus -= OnFocusChanged;
        list.LostFocus -= OnFocusChanged;
        list.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
    }

    private static void OnContainerPrepared(
        object? sender,
        ContainerPreparedEventArgs e)
    {
        if (e.Container is Control segment)
        {
            segment.PropertyChanged -= OnSegmentPropertyChanged;
            segment.PropertyChanged += OnSegmentPropertyChanged;
        }

        if (sender is ListBox list)
        {
            // A new container may be the selected or first focusable segment. Going through
            // Request turns many containers prepared in one pass into a single refresh.
            Request(list);
        }
    }

    private static void OnContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        if (e.Container is Control segment)
        {
            segment.PropertyChanged -= OnSegmentPropertyChanged;
        }

        if (sender is ListBox list)
        {
            Request(list);
        }
    }

    private static void OnSegmentPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only these three properties can change the result of CanTakeFocus, so any other change
        // is ignored.
        if (e.Property != InputElement.IsEnabledProperty &&
            e.Property != Visual.IsVisibleProperty &&
            e.Property != InputElement.FocusableProperty)
        {
            return;
        }

        // The handler is shared and static, and the sender is the segment, so the owning list is
        // found by walking up the visual tree.
        if (sender is Control segment && segment.FindAncestorOfType<ListBox>() is { } list)
        {
            Request(list);
        }
    }

    private static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list)
        {
            // Refreshes at once, not deferred, so the Tab stop follows the selection immediately.
            Refresh(list);
        }
    }

    private static void OnFocusChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not ListBox list)
        {
            return;
        }

        if (e.RoutedEvent == InputElement.GotFocusEvent)
        {
            // The newly focused segment becomes the Tab stop at once.
            Refresh(list, e.Source as Control);
            return;
        }

        // Losing focus is deferred. If focus moves to another segment, its GotFocus refreshes at
        // once, and the posted refresh later sees the settled state.
        Request(list);
    }

    private static void Request(ListBox list)
    {
        if (list.GetValue(RefreshPendingProperty))
        {
            return;
        }

        // The flag is cleared inside the callback before Refresh runs, so a Request made during or
        // after it queues a fresh pass.
        list.SetValue(RefreshPendingProperty, true);
        Dispatcher.UIThread.Post(() =>
        {
            list.SetValue(RefreshPendingProperty, false);
            // The list may have been switched off between posting and running. Without this check,
            // the refresh would set the IsTabStop values again after Detach had cleared them.
            if (GetIsRoving(list))
            {
                Refresh(list);
            }
        }, DispatcherPriority.Normal);
    }

    private static bool CanTakeFocus(Control segment) =>
        segment.Focusable && segment.IsEnabled && segment.IsVisible;

    private static void Refresh(ListBox list, Control? focused = null)
    {
        int count = list.ItemCount;
        Control? holder = null;
        Control? byIndex = null;
        Control? firstTaker = null;

        for (int n = 0; n < count; n++)
        {
            if (list.ContainerFromIndex(n) is not { } segment ||
                !CanTakeFocus(segment))
            {
                continue;
            }

            firstTaker ??= segment;

            if (holder is null &&
                (ReferenceEquals(segment, focused) || segment.IsFocused))
            {
                holder = segment;
            }

            if (n == list.SelectedIndex)
            {
                byIndex = segment;
            }
        }

        // The focused segment comes first, then the selected one, then the first that can take
        // focus. For example, with segment 0 disabled, segment 2 selected and none focused, the
        // target is 2. With nothing selected, it is 1.
        Control? target = holder ?? byIndex ?? firstTaker;

        for (int n = 0; n < count; n++)
        {
            if (list.ContainerFromIndex(n) is { } segment)
            {
                // Every realized segment gets an explicit value, and only the target is true.
                segment.IsTabStop = ReferenceEquals(segment, target);
            }
        }
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys with modifiers, such as Shift+Right or Ctrl+Home, are left alone.
        if (sender is not ListBox list || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Panels such as SegmentedPanel navigate by themselves. The handler also stops while no
        // items panel exists yet.
        if (list.ItemsPanelRoot is not { } panel ||
            panel is INavigableContainer)
        {
            return;
        }

        bool reversed = list.FlowDirection == FlowDirection.RightToLeft;
        int count = list.ItemCount;
        int origin = IndexOfFocused(list);

        (int step, int fallback) = e.Key switch
        {
            Key.Right => (reversed ? -1 : 1, origin),
            Key.Left => (reversed ? 1 : -1, origin),
            Key.Home => (1, -1),
            Key.End => (-1, count),
            _ => (0, 0),
        };

        if (step == 0)
        {
            // Other keys are left to the list and the shell.
            return;
        }

        // Even Home and End need a focused segment as origin, although they do not start from it.
        if (origin < 0)
        {
            // The arrow did not arrive via a focused segment; leave it to the shell.
            return;
        }

        // The key is marked handled before the search. At either end, the key is consumed and
        // nothing moves, since there is no wrapping.
        e.Handled = true;

        // The search starts one step past the fallback. For example, Right from 2 of 5 starts at
        // 3, Home starts at 0, and End starts at count - 1.
        int at = fallback + step;
        while (at >= 0 && at < count)
        {
            if (list.ContainerFromIndex(at) is { } segment && CanTakeFocus(segment))
            {
                // Selecting first triggers Refresh through SelectionChanged. Focusing then
                // refreshes again with the new segment as the holder.
                list.SelectedIndex = at;
                segment.Focus(NavigationMethod.Directional);
                return;
            }

            at += step;
        }
    }

    private static int IndexOfFocused(ListBox list)
    {
        // IsFocused holds only for the segment itself. When focus sits on a child inside a
        // segment, the result is -1.
        for (int n = 0; n < list.ItemCount; n++)
        {
            if (list.ContainerFromIndex(n) is { } segment && segment.IsFocused)
            {
                return n;
            }
        }

        return -1;
    }
}
