using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

public sealed partial class PopoverLayer : Panel
{
    public static readonly RoutedEvent<RoutedEventArgs> CloseRequestedEvent =
        RoutedEvent.Register<PopoverLayer, RoutedEventArgs>("CloseRequested", RoutingStrategies.Bubble);

    private static readonly TimeSpan PrepareDelay = TimeSpan.FromSeconds(2);
    private static readonly Size FallbackRoom = new(1024, 768);
    /// <summary>
    /// One layer per top-level, held weakly so a closed window and its layer can be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, PopoverLayer> Layers = new();

    private readonly Dictionary<Type, Control> surfaces = [];
    private readonly HashSet<Control> prepared = [];
    private readonly List<Control> waiting = [];
    private Control? shown;
    private Control? warming;
    private IPopoverOwner? owner;
    private Control? target;
    private PopoverAlignment alignment;
    private bool matchFieldWidth;
    private bool fieldPressKeepsOpen;
    private bool outsidePressPassesThrough;
    private TopLevel? topLevel;
    private Point lastTargetOrigin;
    private OverlayLayer? fallbackHost;
    private bool sessionPrepareScheduled;

    public ILocaliser? Localiser { get; set; }

    public IPopoverOwner? Owner
    {
        get => owner;
    }

    public Control? OpenSurface
    {
        get => shown;
    }

    public PopoverLayer()
    {
        AddHandler(CloseRequestedEvent, OnCloseRequested);
    }

    /// <summary>
    /// Only re-arranges when a popover is open; with no layer, or an idle one, this does nothing.
    /// </summary>
    public static void Follow(Visual anchor)
    {
        TopLevel? top = TopLevel.GetTopLevel(anchor);
        if (top is not null
            && Layers.TryGetValue(top, out PopoverLayer? layer)
            && layer.owner is not null)
        {
            layer.InvalidateArrange();
        }
    }

    /// <summary>
    /// Creates the layer lazily inside the top-level's overlay layer and keeps its size in step
    /// with the overlay's bounds. Returns null when there is no top-level or no overlay layer yet.
    /// </summary>
    public static PopoverLayer? For(Visual anchor)
    {
        TopLevel? top = TopLevel.GetTopLevel(anchor);
        if (top is null)
        {
            return null;
        }

        if (Layers.TryGetValue(top, out PopoverLayer? existing))
        {
            return existing;
        }

        OverlayLayer? overlay = OverlayLayer.GetOverlayLayer(top);
        if (overlay is null)
        {
            return null;
        }

        PopoverLayer layer = new() { fallbackHost = overlay };
        layer.SizeToHost();
        overlay.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                layer.SizeToHost();
            }
        };
        overlay.Children.Add(layer);
        Layers.AddOrUpdate(top, layer);
        return layer;
    }

    /// <summary>
    /// The one surface of type <typeparamref name="T"/> this layer keeps, made by <paramref name="create"/> the
    /// first time and reused after; a surface waits hidden until it is shown.
    /// </summary>
    public T Surface<T>(Func<T> create) where T : Control
    {
        ArgumentNullException.ThrowIfNull(create);
        if (surfaces.TryGetValue(typeof(T), out Control? existing))
        {
            return (T)existing;
        }

        T made = create();
        made.IsVisible = false;
        surfaces[typeof(T)] = made;
        Children.Add(made);
        return made;
    }

    /// <summary>
    /// Lays a surface out once while nothing is showing, invisibly, so its first real showing is quick. Surfaces
    /// asked for while a popover is open or another is warming wait their turn.
    /// </summary>
    public void Prepare(Control surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (prepared.Contains(surface) || surface == warming || surface == shown)
        {
            return;
        }

        if (owner is not null || warming is not null)
        {
            if (!waiting.Contains(surface))
            {
                waiting.Add(surface);
            }

            return;
        }

        if (!Children.Contains(surface))
        {
            Children.Add(surface);
        }

        warming = surface;
        surface.Opacity = 0;
        surface.IsHitTestVisible = false;
        surface.IsVisible = true;
        InvalidateMeasure();
        Dispatcher.UIThread.Post(() => FinishWarming(surface), DispatcherPriority.Background);
    }

    /// <summary>
    /// Opens <paramref name="surface"/> for <paramref name="popoverOwner"/> under (or, without room, above)
    /// <paramref name="field"/>. A modal popover consumes a press outside it; an interactive one leaves presses on
    /// its field to the field. A surface that takes focus gets it from its owner's OnPopoverOpened. Any other open
    /// popover closes first. False when the layer is not in a window yet.
    /// </summary>
    public bool Show(IPopoverOwner popoverOwner, Control field, Control surface, PopoverAlignment align,
        bool takesFocus, bool modal, bool interactive)
    {
        ArgumentNullException.ThrowIfNull(popoverOwner);
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(surface);
        if (TopLevel.GetTopLevel(this) is null)
        {
            return false;
        }

        if (owner is not null)
        {
            Close(false);
        }

        if (!Children.Contains(surface))
        {
            Children.Add(surface);
        }

        if (warming == surface)
        {
            EndWarming(surface);
        }

        owner = popoverOwner;
        target = field;
        alignment = align;
        matchFieldWidth = true;
        fieldPressKeepsOpen = interactive;
        outsidePressPassesThrough = !modal;
        shown = surface;
        surface.IsVisible = true;
        SubscribeToWindow();
        InvalidateMeasure();
        InvalidateArrange();

        // The owner hears of the opening once the surface has been laid out, so it can move focus into it.
        Dispatcher.UIThread.Post(() =>
        {
            if (owner == popoverOwner && shown == surface)
            {
                popoverOwner.OnPopoverOpened();
            }
        }, DispatcherPriority.Loaded);
        return true;
    }

    /// <summary>Keeps the layer as large as the overlay it lives in (or a fallback room before that is laid out).</summary>
    private void SizeToHost()
    {
        Size room = fallbackHost is { Bounds: { Width: > 0, Height: > 0 } bounds } ? bounds.Size : FallbackRoom;
        Width = room.Width;
        Height = room.Height;
    }

    private void FinishWarming(Control surface)
    {
        if (warming != surface)
        {
            return;
        }

        EndWarming(surface);
        surface.IsVisible = surface == shown;
        WarmNext();
    }

    private void EndWarming(Control surface)
    {
        warming = null;
        prepared.Add(surface);
        surface.Opacity = 1;
        surface.IsHitTestVisible = true;
    }

    private void SubscribeToWindow()
    {
        UnsubscribeFromWindow();
        topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        topLevel.AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        if (topLevel is WindowBase window)
        {
            window.Deactivated += OnWindowDeactivated;
        }

        LayoutUpdated += OnLayoutUpdated;
    }

    private void UnsubscribeFromWindow()
    {
        LayoutUpdated -= OnLayoutUpdated;
        if (topLevel is null)
        {
            return;
        }

        topLevel.RemoveHandler(PointerPressedEvent, OnPointerPressed);
        if (topLevel is WindowBase window)
        {
            window.Deactivated -= OnWindowDeactivated;
        }

        topLevel = null;
    }

    /// <summary>
    /// Ignores the call unless the caller is the current owner, so a stale owner cannot close
    /// another owner's popover.
    /// </summary>
    public void Hide(IPopoverOwner popoverOwner, bool restoreFocus)
    {
        if (owner == popoverOwner)
        {
            Close(restoreFocus);
        }
    }

    /// <summary>
    /// Waits two seconds, then posts at Background priority so preparation runs after pending input
    /// and layout work.
    /// </summary>
    public static void SchedulePrepare(Action prepare)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        DispatcherTimer.RunOnce(
            () => Dispatcher.UIThread.Post(prepare, DispatcherPriority.Background),
            PrepareDelay,
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs at most once for the life of this layer.
    /// </summary>
    public void ScheduleSessionPrepare()
    {
        if (sessionPrepareScheduled)
        {
            return;
        }

        sessionPrepareScheduled = true;
        SchedulePrepare(PrepareEverySurface);
    }

    private void PrepareEverySurface()
    {
        DatePickerPanel.PrepareIn(this);
        TimePickerPanel.PrepareIn(this);
        MultiPickerPanel.PrepareIn(this);
        PickerListPanel.PrepareIn(this);
    }

    /// <summary>
    /// Returns a zero size so the layer never pushes on the overlay's layout; the open surface and
    /// any warming surface still get measured against the full space.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        shown?.Measure(availableSize);
        if (warming is not null && warming != shown)
        {
            warming.Measure(availableSize);
        }

        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // A warming surface is arranged at its own size so it finishes layout before it is first
        // shown.
        if (warming is not null && warming != shown)
        {
            warming.Arrange(new Rect(warming.DesiredSize));
        }

        Control? surface = shown;
        if (surface is null || target is null)
        {
            return finalSize;
        }

        Point origin = target.TranslatePoint(default, this) ?? default;
        Size fieldSize = target.Bounds.Size;
        Size popupSize = surface.DesiredSize;
        lastTargetOrigin = origin;
        if (matchFieldWidth && popupSize.Width < fieldSize.Width)
        {
            popupSize = popupSize.WithWidth(fieldSize.Width);
        }

        // In right-to-left layout the start and end sides swap, so End alignment lines the popup
        // up with the field's left edge.
        bool towardEnd = alignment == PopoverAlignment.End;
        if (target.FlowDirection == FlowDirection.RightToLeft)
        {
            towardEnd = !towardEnd;
        }

        double x = towardEnd ? origin.X + fieldSize.Width - popupSize.Width : origin.X;
        double y = origin.Y + fieldSize.Height;
        double belowRoom = finalSize.Height - y;
        double aboveRoom = origin.Y;
        // Flips above the field only when it does not fit below and there is more room above.
        if (popupSize.Height > belowRoom && aboveRoom > belowRoom)
        {
            y = origin.Y - popupSize.Height;
        }

        // Clamping keeps the popup inside the layer. When the popup is bigger than the layer, the
        // zero bound wins and the popup is pinned at the top-left.
        x = Math.Max(0, Math.Min(x, finalSize.Width - popupSize.Width));
        y = Math.Max(0, Math.Min(y, finalSize.Height - popupSize.Height));
        // Rounded to whole units so the popup lands on pixel boundaries.
        surface.Arrange(new Rect(Math.Round(x), Math.Round(y), popupSize.Width, popupSize.Height));
        return finalSize;
    }

    /// <summary>
    /// Prepares one queued surface at a time, and only while nothing is open or already warming.
    /// </summary>
    private void WarmNext()
    {
        if (owner is not null || warming is not null || waiting.Count == 0)
        {
            return;
        }

        Control next = waiting[0];
        waiting.RemoveAt(0);
        Prepare(next);
    }

    private void Close(bool restoreFocus)
    {
        // Owner and target are cleared before the owner is notified, so a reopen from inside
        // OnPopoverClosed starts from a clean state.
        IPopoverOwner? stepping = owner;
        if (stepping is null)
        {
            return;
        }

        owner = null;
        target = null;
        UnsubscribeFromWindow();
        if (shown is not null)
        {
            shown.IsVisible = false;
            shown = null;
        }

        stepping.OnPopoverClosed(restoreFocus);
        if (waiting.Count > 0)
        {
            Dispatcher.UIThread.Post(WarmNext, DispatcherPriority.Background);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (owner is null || shown is not { } surface)
        {
            return;
        }

        Visual? visual = e.Source as Visual;
        if (visual is not null && (visual == surface || surface.IsVisualAncestorOf(visual)))
        {
            return;
        }

        // Presses inside another popup, such as a nested dropdown, leave this popover open.
        if (Keyboard.PageKeyRoute.IsInsidePopup(e.Source as Visual))
        {
            return;
        }

        if (fieldPressKeepsOpen && target is not null)
        {
            visual = e.Source as Visual;
            if (visual is not null && (visual == target || target.IsVisualAncestorOf(visual)))
            {
                return;
            }
        }

        // Passing the press through closes without restoring focus, because the press itself moves
        // focus to whatever was hit.
        if (outsidePressPassesThrough)
        {
            Close(false);
            return;
        }

        // Otherwise the press is consumed so it cannot act on the control underneath as well.
        e.Handled = true;
        Close(true);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Close(false);
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (owner is null || target is null)
        {
            return;
        }

        if (!target.IsEffectivelyVisible)
        {
            Close(false);
            return;
        }

        // A moved field, for example after scrolling, needs a fresh arrange; comparing with the
        // last origin avoids re-arranging on every layout pass.
        if (target.TranslatePoint(default, this) is { } origin && origin != lastTargetOrigin)
        {
            InvalidateArrange();
        }
    }

    private void OnCloseRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Close(true);
    }
}
