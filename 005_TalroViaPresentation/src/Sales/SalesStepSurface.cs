using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// A container that fills a step in the Sales flow, sitting between the flow scaffold and the
/// step body.
/// </summary>
/// <remarks>
/// Supplies the three pieces the Sales flow needs over the plain Border Personalization shipped:
/// a body that fills the step, a pinned footer, and own padding inside the step card.
/// </remarks>
public sealed class SalesStepSurface : ContentControl
{
    /// <summary>
    /// The styled properties are registered without an owner-specific default, so the text
    /// properties start as null. The template must therefore tolerate a missing name, indicator or
    /// back label.
    /// </summary>
    public static readonly StyledProperty<string?> StepNameProperty =
        AvaloniaProperty.Register<SalesStepSurface, string?>(nameof(StepName));

    /// <summary>The step's name, shown in the flow indicator.</summary>
    public string? StepName
    {
        get => GetValue(StepNameProperty);
        set => SetValue(StepNameProperty, value);
    }

    public static readonly StyledProperty<string?> StepIndicatorProperty =
        AvaloniaProperty.Register<SalesStepSurface, string?>(nameof(StepIndicator));

    /// <summary>The indicator text, for example <c>Step 2 of 4</c>.</summary>
    public string? StepIndicator
    {
        get => GetValue(StepIndicatorProperty);
        set => SetValue(StepIndicatorProperty, value);
    }

    public static readonly StyledProperty<string?> BackLabelProperty =
        AvaloniaProperty.Register<SalesStepSurface, string?>(nameof(BackLabel));

    /// <summary>The accessible label for the back control.</summary>
    public string? BackLabel
    {
        get => GetValue(BackLabelProperty);
        set => SetValue(BackLabelProperty, value);
    }

    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<SalesStepSurface, object?>(nameof(Footer));

    /// <summary>The footer pinned to the bottom of the step card.</summary>
    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>
    /// HasBackRoute defaults to true, so a step shows the back control unless the flow turns it
    /// off. The tender and completion steps are the ones that need it switched off, because their
    /// container requests carry no back route.
    /// </summary>
    public static readonly StyledProperty<bool> HasBackRouteProperty =
        AvaloniaProperty.Register<SalesStepSurface, bool>(nameof(HasBackRoute), defaultValue: true);

    /// <summary>Whether the step shows the shared back control.</summary>
    public bool HasBackRoute
    {
        get => GetValue(HasBackRouteProperty);
        set => SetValue(HasBackRouteProperty, value);
    }

    /// <summary>
    /// HasHeader defaults to true, so the flow indicator appears unless a step opts out.
    /// </summary>
    public static readonly StyledProperty<bool> HasHeaderProperty =
        AvaloniaProperty.Register<SalesStepSurface, bool>(nameof(HasHeader), defaultValue: true);

    /// <summary>Whether the step shows the flow indicator.</summary>
    public bool HasHeader
    {
        get => GetValue(HasHeaderProperty);
        set => SetValue(HasHeaderProperty, value);
    }

    /// <summary>
    /// IsFullBleed defaults to false, which keeps the surface's own padding inside the step card
    /// unless a step opts out.
    /// </summary>
    public static readonly StyledProperty<bool> IsFullBleedProperty =
        AvaloniaProperty.Register<SalesStepSurface, bool>(nameof(IsFullBleed), defaultValue: false);

    /// <summary>
    /// This property lets the body ignore the surface's own padding. When it is false, the step
    /// body sits inside the padded card.
    /// </summary>
    public bool IsFullBleed
    {
        get => GetValue(IsFullBleedProperty);
        set => SetValue(IsFullBleedProperty, value);
    }

    /// <summary>The index of the open step. Zero until the flow names one.</summary>
    public int CurrentStep
    {
        get => GetValue(CurrentStepProperty);
        set => SetValue(CurrentStepProperty, value);
    }

    /// <summary>
    /// CurrentStep is registered with no default, so it starts at 0. The step pip converters
    /// compare it as-is against each pip's position string.
    /// </summary>
    public static readonly StyledProperty<int> CurrentStepProperty =
        AvaloniaProperty.Register<SalesStepSurface, int>(nameof(CurrentStep));

    /// <summary>The number of steps in the flow. Zero until the flow names its length.</summary>
    public int TotalSteps
    {
        get => GetValue(TotalStepsProperty);
        set => SetValue(TotalStepsProperty, value);
    }

    /// <summary>
    /// TotalSteps is registered with no default, so it starts at 0 until the flow sets the length.
    /// Anything deriving the step indicator text must tolerate 0.
    /// </summary>
    public static readonly StyledProperty<int> TotalStepsProperty =
        AvaloniaProperty.Register<SalesStepSurface, int>(nameof(TotalSteps));

    /// <summary>Raised when the step's back control is invoked.</summary>
    public static readonly Avalonia.Interactivity.RoutedEvent<Avalonia.Interactivity.RoutedEventArgs> BackRequestedEvent =
        Avalonia.Interactivity.RoutedEvent.Register<SalesStepSurface, Avalonia.Interactivity.RoutedEventArgs>(
            nameof(BackRequested), Avalonia.Interactivity.RoutingStrategies.Bubble);

    /// <summary>Raised when the step's back control is invoked.</summary>
    public event System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> BackRequested
    {
        // Handlers attach through the routed-event system rather than a CLR delegate field. A
        // parent that subscribes further up the tree therefore still receives the bubbled back
        // request.
        add => AddHandler(BackRequestedEvent, value);
        remove => RemoveHandler(BackRequestedEvent, value);
    }

    /// <summary>Raises <see cref="BackRequested"/>.</summary>
    /// <remarks>
    /// A step view never handles this itself: the flow rebuilds its surface on receipt, and a
    /// handler that stopped propagation would strand the request inside a surface that is about to
    /// stop being the one on screen. The flow's button sits above the presented surface and catches
    /// it instead.
    /// </remarks>
    public void RequestBack() => RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(BackRequestedEvent));

    /// <summary>
    /// The template's back button routes through RequestBack. A click and a programmatic back
    /// request therefore raise the same bubbling event and reach the same flow handler.
    /// </summary>
    private void OnBackClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => RequestBack();
}
