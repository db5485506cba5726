/*
 * Keeps a bordered card sized to whatever hosts this control and passes user actions to its view
 * model. On attach, the nearest ModalHost ancestor, or else the top level, becomes the sizing
 * reference, and each change to its bounds resizes the card; detaching drops that subscription.
 * Warm lays the control out ahead of time against a given or default area. Each data context
 * change moves the focus-search subscription to the new model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;
using System;
namespace TalroVia.Presentation.Views;
public sealed partial class FindProductWindowView : UserControl
{
    const double Share = 0.8;
    const double Room = 32d;
    const double LeastWidth = 960d;
    const double LeastHeight = 520d;
    readonly Border card;
    Control? reference;
    FindProductWindowViewModel? bound;
    public static FindProductWindowView Kept(FindProductWindowViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return new FindProductWindowView { DataContext = model };
    }
    FindProductWindowViewModel? Model => DataContext as FindProductWindowViewModel;
    public void Warm(Size? area = null)
    {
        // A missing or non-positive area falls back to WarmArea, 1366 by 768.
        var v = area is { Width: > 0, Height: > 0 } s ? s : WarmArea;
        // Filter lists are refreshed before measuring so layout sees current content.
        Model?.RefreshFilterLists();
        Resize(v);
        Measure(v);
        Arrange(new Avalonia.Rect(v));
    }
    void Follow(FindProductWindowViewModel? model)
    {
        // The old model is unsubscribed first so its requests stop reaching this view.
        if (bound is not null)
            bound.FocusSearchRequested -= OnFocusSearchRequested;
        bound = model;
        if (bound is not null)
            bound.FocusSearchRequested += OnFocusSearchRequested;
    }

    Control? SizingReference()
    {
        foreach (var a in this.GetVisualAncestors())
        {
            if (a is ModalHost host)
                return host;
        }
        return TopLevel.GetTopLevel(this);
    }

    void OnReferenceChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
            Resize();
    }

    void Resize()
    {
        if (reference is not null)
            Resize(reference.Bounds.Size);
    }

    void Resize(Size area)
    {
        // Empty or negative sizes, such as before the first layout, leave the card unchanged.
        if (card is null || area.Width <= 0 || area.Height <= 0)
            return;
        var w = Fit(area.Width, LeastWidth);
        var h = Fit(area.Height, LeastHeight);
        // Width and height are written only when they differ, avoiding redundant property sets.
        if (card.Width != w)
            card.Width = w;
        if (card.Height != h)
            card.Height = h;
    }
    /// <summary>
    /// Width 1366 gives min(1334, max(960, 1092.8)) = 1092.8; width 900 gives min(868, 960) = 868,
    /// so the 32 margin beats the minimum.
    /// </summary>
    static double Fit(double area, double least) =>
        Math.Min(area - Room, Math.Max(least, area * Share));
    void OnClose(object? sender, RoutedEventArgs e) => Model?.CloseWindow();
    void OnAddKeep(object? sender, RoutedEventArgs e) => Model?.Add(true);
    void OnPrimary(object? sender, RoutedEventArgs e) => Model?.Enter();
    void OnClearFilters(object? sender, RoutedEventArgs e) => Model?.ClearFilters();
    void OnSuggestionChosen(object? sender, RoutedEventArgs e)
    {
        // Only senders whose Tag holds a string pick a suggestion.
        if (sender is Control { Tag: string text })
            Model?.ChooseSuggestion(text);
    }
    static readonly Size WarmArea = new Size(1366d, 768d);
    void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        reference = SizingReference();
        if (reference is not null)
            reference.PropertyChanged += OnReferenceChanged;
        // Sizes the card at once instead of waiting for the next bounds change.
        Resize();
    }

    void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (reference is not null)
        {
            // Unsubscribing stops the reference from holding this control through its handler.
            reference.PropertyChanged -= OnReferenceChanged;
            reference = null;
        }
    }

    void OnContextChanged(object? sender, EventArgs e) => Follow(DataContext as FindProductWindowViewModel);
}
