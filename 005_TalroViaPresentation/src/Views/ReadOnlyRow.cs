using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A read-only value and, when navigation is real, one link. Underline is
/// navigation-only, colour is not the only signal, and the link column never exists as a
/// disabled seat: a surface with nothing to open passes no label at all.
/// </summary>
public sealed class ReadOnlyRow : TemplatedControl
{
    /// <summary>
    /// Null or empty value shows nothing; this control never edits it.
    /// </summary>
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<ReadOnlyRow, string?>(nameof(Value));

    /// <summary>
    /// A null label means the row has no link column at all, not a disabled one.
    /// </summary>
    public static readonly StyledProperty<string?> LinkLabelProperty =
        AvaloniaProperty.Register<ReadOnlyRow, string?>(nameof(LinkLabel));

    public static readonly RoutedEvent<RoutedEventArgs> LinkRequestedEvent =
        RoutedEvent.Register<ReadOnlyRow, RoutedEventArgs>(nameof(LinkRequested), RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs>? LinkRequested
    {
        add => AddHandler(LinkRequestedEvent, value);
        remove => RemoveHandler(LinkRequestedEvent, value);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string? LinkLabel
    {
        get => GetValue(LinkLabelProperty);
        set => SetValue(LinkLabelProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (e.NameScope.Find<Button>("PART_Link") is { } link)
        {
            link.Click += OnLink;
        }
    }

    /// <summary>
    /// Raises only the bubbling event; opening the target is left to whoever handles it.
    /// </summary>
    private void OnLink(object? sender, RoutedEventArgs e)
        => RaiseEvent(new RoutedEventArgs(LinkRequestedEvent, this));
}
