/*
 * A templated Avalonia control for a retry prompt. It exposes a label for an immediate-retry
 * action, a countdown text, a flag for an attempt in progress and arbitrary escalation content as
 * styled properties for its template to bind. A request to retry at once is surfaced as the
 * bubbling TryNowRequested routed event, which OnTryNow raises with the panel as source.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

public sealed class RetryPanel : TemplatedControl
{
    public static readonly StyledProperty<string?> TryNowLabelProperty =
        AvaloniaProperty.Register<RetryPanel, string?>(nameof(TryNowLabel), null);

    public static readonly StyledProperty<string?> CountdownTextProperty =
        AvaloniaProperty.Register<RetryPanel, string?>(nameof(CountdownText), null);

    /// <summary>
    /// False by default, so a new panel shows no attempt in progress.
    /// </summary>
    public static readonly StyledProperty<bool> IsTryingProperty =
        AvaloniaProperty.Register<RetryPanel, bool>(nameof(IsTrying), defaultValue: false);

    /// <summary>
    /// Object-typed so the template can host any content for the escalation area.
    /// </summary>
    public static readonly StyledProperty<object?> EscalationProperty =
        AvaloniaProperty.Register<RetryPanel, object?>(nameof(Escalation), null);

    public static readonly RoutedEvent<RoutedEventArgs> TryNowRequestedEvent =
        RoutedEvent.Register<RetryPanel, RoutedEventArgs>(
            nameof(TryNowRequested), RoutingStrategies.Bubble);

    public RetryPanel()
    {
    }

    public event System.EventHandler<RoutedEventArgs>? TryNowRequested
    {
        add => AddHandler(TryNowRequestedEvent, value);
        remove => RemoveHandler(TryNowRequestedEvent, value);
    }

    public string? TryNowLabel
    {
        get => GetValue(TryNowLabelProperty);
        set => SetValue(TryNowLabelProperty, value);
    }

    public string? CountdownText
    {
        get => GetValue(CountdownTextProperty);
        set => SetValue(CountdownTextProperty, value);
    }

    public bool IsTrying
    {
        get => GetValue(IsTryingProperty);
        set => SetValue(IsTryingProperty, value);
    }

    public object? Escalation
    {
        get => GetValue(EscalationProperty);
        set => SetValue(EscalationProperty, value);
    }

    private void OnTryNow(object? sender, RoutedEventArgs e)
    {
        // The panel itself is the source, so ancestors handling the bubbling event see the panel
        // rather than the inner element that triggered it.
        RaiseEvent(new RoutedEventArgs(TryNowRequestedEvent, this));
    }
}
