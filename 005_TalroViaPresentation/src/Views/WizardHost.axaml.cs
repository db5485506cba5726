using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Windows.Input;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The wizard's frame. A wizard needs chrome every other screen does not: a stepper across the
/// top, the step body in the middle, and exactly one way forward and one way back at the bottom.
/// One frame means a wizard cannot drift — the button row is the frame's.
/// </summary>
public sealed class WizardHost : ContentControl
{
    /// <summary>
    /// Names of every step in order; the stepper draws one entry per name.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<string>> StepsProperty =
        AvaloniaProperty.Register<WizardHost, IReadOnlyList<string>>(nameof(Steps));

    /// <summary>
    /// Index into Steps of the step being shown; nothing here keeps it within the list's range, so
    /// the page that sets it must.
    /// </summary>
    public static readonly StyledProperty<int> CurrentProperty =
        AvaloniaProperty.Register<WizardHost, int>(nameof(Current));

    public static readonly StyledProperty<string?> StepsNameProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(StepsName));

    public static readonly StyledProperty<string?> BackTextProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(BackText));

    /// <summary>
    /// Key gesture text for the back action, kept apart from its label so each can be set on its
    /// own.
    /// </summary>
    public static readonly StyledProperty<string?> BackKeyProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(BackKey));

    public static readonly StyledProperty<string?> NextTextProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(NextText));

    /// <summary>
    /// Key gesture text for the next action, kept apart from NextText for the same reason as
    /// BackKey.
    /// </summary>
    public static readonly StyledProperty<string?> NextKeyProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(NextKey));

    /// <summary>
    /// Defaults to false, so the first step shows no way back unless the page asks for one.
    /// </summary>
    public static readonly StyledProperty<bool> CanGoBackProperty =
        AvaloniaProperty.Register<WizardHost, bool>(nameof(CanGoBack), defaultValue: false);

    /// <summary>
    /// Defaults to true: a step that says nothing about readiness can always move forward, and a
    /// step that must wait has to set this to false.
    /// </summary>
    public static readonly StyledProperty<bool> CanGoNextProperty =
        AvaloniaProperty.Register<WizardHost, bool>(nameof(CanGoNext), defaultValue: true);

    /// <summary>
    /// Why Next is dark, when CanGoNext is false — the frame says what it is waiting on rather
    /// than greying out in silence. The page already knows; the host's only job is to show it
    /// where the customer's eye goes, which is the button.
    /// </summary>
    public static readonly StyledProperty<string?> DisabledReasonProperty =
        AvaloniaProperty.Register<WizardHost, string?>(nameof(DisabledReason));

    /// <summary>
    /// ShowActions=false: the welcome step has nowhere to go back to and nothing to set aside,
    /// so that page supplies its own.
    /// </summary>
    public static readonly StyledProperty<bool> ShowActionsProperty =
        AvaloniaProperty.Register<WizardHost, bool>(nameof(ShowActions), defaultValue: true);

    /// <summary>
    /// The wizard's aside. It lives down at the wizard's own button row, not in any shell above it:
    /// set-aside-and-resume is a wizard's own vocabulary, and the wizard is where it belongs.
    /// </summary>
    public static readonly StyledProperty<object?> AsideProperty =
        AvaloniaProperty.Register<WizardHost, object?>(nameof(Aside));

    /// <summary>
    /// The wizard lending its own buttons out so the model can own the actions while the chrome
    /// owns the arrangement.
    /// </summary>
    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<WizardHost, ICommand?>(nameof(BackCommand));

    /// <summary>
    /// Pairs with BackCommand: the model owns what Next does, and the frame only places the button.
    /// </summary>
    public static readonly StyledProperty<ICommand?> NextCommandProperty =
        AvaloniaProperty.Register<WizardHost, ICommand?>(nameof(NextCommand));

    /// <summary>
    /// Bubbles, so a page or shell above the host can catch the request without holding a reference
    /// to the frame.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> BackRequestedEvent =
        RoutedEvent.Register<WizardHost, RoutedEventArgs>(nameof(BackRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> NextRequestedEvent =
        RoutedEvent.Register<WizardHost, RoutedEventArgs>(nameof(NextRequested), RoutingStrategies.Bubble);

    public event System.EventHandler<RoutedEventArgs> BackRequested
    {
        add => AddHandler(BackRequestedEvent, value);
        remove => RemoveHandler(BackRequestedEvent, value);
    }

    public event System.EventHandler<RoutedEventArgs> NextRequested
    {
        add => AddHandler(NextRequestedEvent, value);
        remove => RemoveHandler(NextRequestedEvent, value);
    }

    /// <summary>
    /// The getter is nullable even though the property is registered as a non-null list, because no
    /// default value is given; readers must treat a missing list as no steps.
    /// </summary>
    public IReadOnlyList<string>? Steps { get => GetValue(StepsProperty); set => SetValue(StepsProperty, value); }
    public int Current { get => GetValue(CurrentProperty); set => SetValue(CurrentProperty, value); }
    public string? StepsName { get => GetValue(StepsNameProperty); set => SetValue(StepsNameProperty, value); }
    public string? BackText { get => GetValue(BackTextProperty); set => SetValue(BackTextProperty, value); }
    public string? BackKey { get => GetValue(BackKeyProperty); set => SetValue(BackKeyProperty, value); }
    public string? NextText { get => GetValue(NextTextProperty); set => SetValue(NextTextProperty, value); }
    public string? NextKey { get => GetValue(NextKeyProperty); set => SetValue(NextKeyProperty, value); }
    public bool CanGoBack { get => GetValue(CanGoBackProperty); set => SetValue(CanGoBackProperty, value); }
    public bool CanGoNext { get => GetValue(CanGoNextProperty); set => SetValue(CanGoNextProperty, value); }
    public string? DisabledReason { get => GetValue(DisabledReasonProperty); set => SetValue(DisabledReasonProperty, value); }
    public bool ShowActions { get => GetValue(ShowActionsProperty); set => SetValue(ShowActionsProperty, value); }
    public object? Aside { get => GetValue(AsideProperty); set => SetValue(AsideProperty, value); }
    public ICommand? BackCommand { get => GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }
    public ICommand? NextCommand { get => GetValue(NextCommandProperty); set => SetValue(NextCommandProperty, value); }

    /// <summary>
    /// The template is expected to name its back and next buttons with these parts; a template that
    /// omits one leaves that direction with no button and no raised request.
    /// </summary>
    private const string BackPart = "PART_Back";
    private const string NextPart = "PART_Next";

    /// <summary>
    /// Re-raised with this host as the source, so a handler above the frame sees one wizard event
    /// no matter which button inside the template was pressed.
    /// </summary>
    private void OnBack(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(BackRequestedEvent, this));
    private void OnNext(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(NextRequestedEvent, this));

    private Button? _back;
    private Button? _next;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_back != null) _back.Click -= OnBack;
        if (_next != null) _next.Click -= OnNext;
        _back = e.NameScope.Find<Button>(BackPart);
        _next = e.NameScope.Find<Button>(NextPart);
        if (_back != null) _back.Click += OnBack;
        if (_next != null) _next.Click += OnNext;
    }
}
