using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Transparent window-level surface that hosts at most one open
/// <see cref="DurationPickerPanel"/>. One layer exists per top level and is
/// added to its overlay layer on first use. Window hooks are detached on
/// close. The warmup timer is the non-repeating dispatcher timer; nothing
/// polls continuously.
/// </summary>
public sealed partial class DurationPickerLayer : Panel
{
    /// <summary>
    /// Warmup and prebuild both wait this long so they stay off the first screen's layout and
    /// input.
    /// </summary>
    static readonly TimeSpan PrebuildDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Keyed weakly by top level, so a closed window and its layer can be collected without an
    /// explicit removal.
    /// </summary>
    static readonly ConditionalWeakTable<TopLevel, DurationPickerLayer> Layers = new();

    DurationPickerPanel? panel;
    DurationPicker? owner;
    Control? target;
    TopLevel? topLevel;
    Point lastTargetOrigin;
    OverlayLayer? fallbackHost;
    bool prebuildScheduled;
    bool prebuilt;
    bool warmQueued;
    bool warmed;
    bool warming;

    /// <summary>The picker currently owning the panel, or null.</summary>
    public DurationPicker? Owner => owner;

    /// <summary>The shared panel (created on demand). Null until first need.</summary>
    public DurationPickerPanel? Calendar => panel;

    /// <summary>
    /// Returns the one layer for the anchor's top level, creating and attaching it on first call.
    /// Returns null when the anchor is not in a top level or the top level has no overlay layer.
    /// </summary>
    public static DurationPickerLayer? For(Visual anchor)
    {
        var top = TopLevel.GetTopLevel(anchor);
        if (top is null)
        {
            return null;
        }

        if (Layers.TryGetValue(top, out var existing))
        {
            return existing;
        }

        var host = OverlayLayer.GetOverlayLayer(top);
        if (host is null)
        {
            return null;
        }

        // The layer follows the overlay host's bounds from here on, so anchoring math runs in the
        // host's coordinate space.
        var layer = new DurationPickerLayer { fallbackHost = host };
        layer.SizeToHost();
        host.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                layer.SizeToHost();
            }
        };
        host.Children.Add(layer);
        // Registered only after it is in the host, so a later call always finds an attached layer.
        Layers.AddOrUpdate(top, layer);
        return layer;
    }

    /// <summary>
    /// Schedules, once, a background prebuild of the shared panel after the
    /// first screen settles.
    /// </summary>
    public void SchedulePrebuild()
    {
        // Repeat calls are ignored; the prebuild runs at most once per layer.
        if (prebuildScheduled)
        {
            return;
        }

        prebuildScheduled = true;
        DispatcherTimer.RunOnce(() =>
        {
            if (panel is null)
            {
                EnsurePanel();
            }

            Dispatcher.UIThread.Post(Prebuild, DispatcherPriority.Background);
        }, PrebuildDelay, DispatcherPriority.Background);
    }

    /// <summary>
    /// Schedules, once, a background warmup of the shared panel with the
    /// given picker's model, provided no picker is open by then and the
    /// picker is still visible.
    /// </summary>
    public void QueueWarm(DurationPicker picker)
    {
        // A queued or finished warmup makes this a no-op. The flag is cleared when the posted work
        // runs, so a skipped warmup can be queued again later.
        if (warmQueued || warmed)
        {
            return;
        }

        warmQueued = true;
        DispatcherTimer.RunOnce(() =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                warmQueued = false;

                var model = picker.ViewModel;
                // Rechecked at run time: by now the picker may be open, unbound or hidden, and any
                // of these skips the warmup.
                if (!warmed
                    && owner is null
                    && model is not null
                    && picker.IsEffectivelyVisible
                )
                {
                    WarmWith(model);
                }
            }, DispatcherPriority.Background);
        }, PrebuildDelay, DispatcherPriority.Background);
    }

    /// <summary>
    /// A picker that does not own the panel cannot close it.
    /// </summary>
    internal void Hide(DurationPicker picker, bool restoreFocus)
    {
        if (owner == picker)
        {
            Close(restoreFocus);
        }
    }

    /// <summary>
    /// Only the owning picker can swap the model; other pickers are ignored.
    /// </summary>
    internal void Rebind(DurationPicker picker, DurationPickerViewModel model)
    {
        if (owner == picker && panel is not null)
        {
            panel.DataContext = model;
        }
    }

    /// <summary>
    /// Only the visible panel is measured. The layer itself reports no desired size, so it never
    /// pushes on the overlay; its size comes from the host.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (panel is { IsVisible: true })
        {
            panel.Measure(availableSize);
        }

        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (panel is not { IsVisible: true } || target is null)
        {
            return finalSize;
        }

        var desired = panel.DesiredSize;
        // Falls back to the top-left corner when the field cannot be mapped into this layer. The
        // origin is stored so layout changes can detect a moved field.
        var origin = target.TranslatePoint(default, this) ?? default;
        var targetSize = target.Bounds.Size;
        lastTargetOrigin = origin;

        // Anchored to the field: below it, or above it when there is more
        // room above and the panel does not fit below.
        var x = origin.X;
        var yBelow = origin.Y + targetSize.Height;
        var below = finalSize.Height - yBelow;
        var above = origin.Y;
        // Example: window 800 high, field at y 600 and 30 high, panel 320 high: 170 below, 600
        // above, so the panel opens above at y 280.
        var y = desired.Height > below && above > below
            ? origin.Y - desired.Height
            : yBelow;

        // Clamping into the window covers every remaining edge case.
        x = Math.Max(0, Math.Min(x, finalSize.Width - desired.Width));
        // Clamping the low bound last keeps the panel's top-left corner visible even when the
        // panel is larger than the window.
        y = Math.Max(0, Math.Min(y, finalSize.Height - desired.Height));

        // Rounded to whole pixels so the panel edges do not blur.
        panel.Arrange(new Rect(
            Math.Round(x),
            Math.Round(y),
            desired.Width,
            desired.Height));

        return finalSize;
    }

    void Close(bool restoreFocus)
    {
        if (owner is null)
        {
            return;
        }

        // Owner and target are cleared before the callback, so a Hide or Close reached from inside
        // it returns early instead of closing twice.
        var closing = owner;
        owner = null;
        target = null;

        UnsubscribeFromWindow();
        if (panel is not null)
        {
            panel.IsVisible = false;
        }

        closing.OnCalendarClosed(restoreFocus);
    }

    void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (owner is null || panel is null)
        {
            return;
        }

        // A click inside the panel or inside an open popup does not dismiss;
        // any other click is handled here and closes the panel.
        var hit = e.Source as Visual;
        if (hit is not null && (hit == panel || panel.IsVisualAncestorOf(hit)))
        {
            return;
        }

        if (PageKeyRoute.IsInsidePopup(e.Source as Visual))
        {
            return;
        }

        // The outside click is consumed, so it closes the panel without also acting on the control
        // beneath it.
        e.Handled = true;
        Close(true);
    }

    void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Leaving the window closes without restoring focus.
        Close(false);
    }

    void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (owner is null || target is null)
        {
            return;
        }

        // A picker hidden while open, for example on a page switch, closes the panel without
        // moving focus back to it.
        if (!owner.IsEffectivelyVisible)
        {
            Close(false);
            return;
        }

        var origin = target.TranslatePoint(default, this);
        // Arrange is requested only when the field has actually moved. Without this check, every
        // layout pass would trigger another one.
        if (origin is not null && origin.Value != lastTargetOrigin)
        {
            InvalidateArrange();
        }
    }

    void OnCloseRequested(object? sender, EventArgs e)
    {
        if (owner is { } open)
        {
            Hide(open, restoreFocus: true);
        }
    }
}
