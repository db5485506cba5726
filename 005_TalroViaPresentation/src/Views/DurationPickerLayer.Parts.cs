using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The layer's panel, its warm-up, and the window hooks while a picker is open.</summary>
public sealed partial class DurationPickerLayer
{
    /// <summary>
    /// Shows the panel for a picker, anchored to <paramref name="anchor"/> and bound to <paramref name="model"/>; a
    /// panel open for another picker closes first. True when the panel is showing.
    /// </summary>
    internal bool Show(DurationPicker picker, Control anchor, DurationPickerViewModel model)
    {
        if (owner is not null && !ReferenceEquals(owner, picker))
        {
            Close(false);
        }

        var shown = EnsurePanel();
        owner = picker;
        target = anchor;
        topLevel = TopLevel.GetTopLevel(picker);
        shown.DataContext = model;
        shown.IsVisible = true;
        SubscribeToWindow();
        InvalidateMeasure();
        InvalidateArrange();
        Dispatcher.UIThread.Post(shown.FocusStart, DispatcherPriority.Loaded);
        return true;
    }

    /// <summary>The layer covers the overlay host, so the panel is placed in the host's space.</summary>
    private void SizeToHost()
    {
        if (fallbackHost is { } host)
        {
            Width = host.Bounds.Width;
            Height = host.Bounds.Height;
        }
    }

    private DurationPickerPanel EnsurePanel()
    {
        if (panel is null)
        {
            panel = new DurationPickerPanel { IsVisible = false };
            panel.CloseRequested += OnCloseRequested;
            Children.Add(panel);
        }

        return panel;
    }

    /// <summary>Builds the panel's template and preset rows while nothing is open.</summary>
    private void Prebuild()
    {
        if (prebuilt || panel is not { } built)
        {
            return;
        }

        prebuilt = true;
        built.WarmPresets();
        built.ApplyTemplate();
        built.Measure(Size.Infinity);
    }

    /// <summary>Lays the panel out once with a real model, then lets the model go, so the first open needs no layout from scratch.</summary>
    private void WarmWith(DurationPickerViewModel model)
    {
        if (warming || owner is not null)
        {
            return;
        }

        warming = true;
        try
        {
            var built = EnsurePanel();
            built.DataContext = model;
            built.ApplyTemplate();
            built.Measure(Size.Infinity);
            built.DataContext = null;
            warmed = true;
        }
        finally
        {
            warming = false;
        }
    }

    private void SubscribeToWindow()
    {
        if (topLevel is null)
        {
            return;
        }

        // Tunnelling sees a press anywhere in the window before the control under it.
        topLevel.AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        if (topLevel is WindowBase window)
        {
            window.Deactivated += OnWindowDeactivated;
        }

        topLevel.LayoutUpdated += OnLayoutUpdated;
    }

    private void UnsubscribeFromWindow()
    {
        if (topLevel is null)
        {
            return;
        }

        topLevel.RemoveHandler(PointerPressedEvent, OnPointerPressed);
        if (topLevel is WindowBase window)
        {
            window.Deactivated -= OnWindowDeactivated;
        }

        topLevel.LayoutUpdated -= OnLayoutUpdated;
        topLevel = null;
    }
}
