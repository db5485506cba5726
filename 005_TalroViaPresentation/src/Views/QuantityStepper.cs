/*
 * Shows a quantity as text between two template buttons and turns their clicks into a step. Each
 * click is marked handled. Then, only when the matching CanDecrease or CanIncrease flag is true, a
 * bubbling Decreased or Increased event is raised, and the bound command runs if it can execute.
 * The control never changes a number itself: ValueText is whatever the owner supplies.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Windows.Input;

namespace TalroVia.Presentation.Views;

/// <summary>A grid row's number with its step buttons: labelled, disabled at a bound.</summary>
public sealed class QuantityStepper : TemplatedControl
{
    /// <summary>
    /// These are the template part names. A template without one of these buttons leaves that side
    /// with no click handler.
    /// </summary>
    private const string DecreasePart = "PART_Decrease";
    private const string IncreasePart = "PART_Increase";

    public static readonly StyledProperty<string?> ValueTextProperty =
        AvaloniaProperty.Register<QuantityStepper, string?>(nameof(ValueText));

    /// <summary>
    /// Both step flags default to true, so a stepper with nothing bound steps both ways.
    /// </summary>
    public static readonly StyledProperty<bool> CanDecreaseProperty =
        AvaloniaProperty.Register<QuantityStepper, bool>(nameof(CanDecrease), true);

    public static readonly StyledProperty<bool> CanIncreaseProperty =
        AvaloniaProperty.Register<QuantityStepper, bool>(nameof(CanIncrease), true);

    /// <summary>
    /// A null command leaves the routed event as the only outcome of a click.
    /// </summary>
    public static readonly StyledProperty<ICommand?> DecreaseCommandProperty =
        AvaloniaProperty.Register<QuantityStepper, ICommand?>(nameof(DecreaseCommand));

    public static readonly StyledProperty<ICommand?> IncreaseCommandProperty =
        AvaloniaProperty.Register<QuantityStepper, ICommand?>(nameof(IncreaseCommand));

    public static readonly StyledProperty<string?> DecreaseLabelProperty =
        AvaloniaProperty.Register<QuantityStepper, string?>(nameof(DecreaseLabel));

    public static readonly StyledProperty<string?> IncreaseLabelProperty =
        AvaloniaProperty.Register<QuantityStepper, string?>(nameof(IncreaseLabel));

    /// <summary>
    /// Bubbling lets an ancestor handle steps from many steppers with one handler.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> DecreasedEvent =
        RoutedEvent.Register<QuantityStepper, RoutedEventArgs>(nameof(Decreased), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> IncreasedEvent =
        RoutedEvent.Register<QuantityStepper, RoutedEventArgs>(nameof(Increased), RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs>? Decreased
    {
        add => AddHandler(DecreasedEvent, value);
        remove => RemoveHandler(DecreasedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? Increased
    {
        add => AddHandler(IncreasedEvent, value);
        remove => RemoveHandler(IncreasedEvent, value);
    }

    public string? ValueText
    {
        get => GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    public bool CanDecrease
    {
        get => GetValue(CanDecreaseProperty);
        set => SetValue(CanDecreaseProperty, value);
    }

    public bool CanIncrease
    {
        get => GetValue(CanIncreaseProperty);
        set => SetValue(CanIncreaseProperty, value);
    }

    public ICommand? DecreaseCommand
    {
        get => GetValue(DecreaseCommandProperty);
        set => SetValue(DecreaseCommandProperty, value);
    }

    public ICommand? IncreaseCommand
    {
        get => GetValue(IncreaseCommandProperty);
        set => SetValue(IncreaseCommandProperty, value);
    }

    public string? DecreaseLabel
    {
        get => GetValue(DecreaseLabelProperty);
        set => SetValue(DecreaseLabelProperty, value);
    }

    public string? IncreaseLabel
    {
        get => GetValue(IncreaseLabelProperty);
        set => SetValue(IncreaseLabelProperty, value);
    }

    /// <summary>
    /// These hold the buttons found in the current template, so their handlers can be detached when
    /// the template is replaced.
    /// </summary>
    private Button? _decreaseButton;
    private Button? _increaseButton;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // The previous template's buttons are unhooked first, so a re-applied template leaves no
        // old button wired to this control. The new parts are then looked up and hooked.
        if (_decreaseButton is not null)
        {
            _decreaseButton.Click -= OnDecreaseClicked;
        }
        if (_increaseButton is not null)
        {
            _increaseButton.Click -= OnIncreaseClicked;
        }
        _decreaseButton = e.NameScope.Find<Button>(DecreasePart);
        _increaseButton = e.NameScope.Find<Button>(IncreasePart);
        if (_decreaseButton is not null)
        {
            _decreaseButton.Click += OnDecreaseClicked;
        }
        if (_increaseButton is not null)
        {
            _increaseButton.Click += OnIncreaseClicked;
        }
    }

    private void OnDecreaseClicked(object? sender, RoutedEventArgs e)
        => Step(DecreasedEvent, DecreaseCommand, CanDecrease, e);

    private void OnIncreaseClicked(object? sender, RoutedEventArgs e)
        => Step(IncreasedEvent, IncreaseCommand, CanIncrease, e);

    private void Step(RoutedEvent<RoutedEventArgs> routed, ICommand? command, bool available, RoutedEventArgs e)
    {
        // Handled is set even when the step is refused, so the button's click never bubbles past
        // the stepper.
        e.Handled = true;

        // A surface that cannot step offers the idle button rather than no button: the user
        // sees the quantity then, not another reachable zero.
        if (!available)
        {
            return;
        }

        RaiseEvent(new RoutedEventArgs(routed, this));
        // This runs after the event is raised, with a null parameter. A command whose CanExecute
        // is false is skipped, but handlers have already seen the step.
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
