using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Controls;

/// <summary>
/// The scan box: a <see cref="ValidatedTextBox"/> behind a template.
/// </summary>
public sealed partial class ScanField : TemplatedControl
{
    /// <summary>
    /// These names must match the named parts in the control template.
    /// </summary>
    private const string BoxPart = "PART_Box";
    private const string SwitchPart = "PART_SwitchMode";

    /// <summary>The committed text, mirrored from the inner box.</summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ScanField, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// AddOwner reuses the inner box's own property objects, so these share their defaults and
    /// metadata with ValidatedTextBox.
    /// </summary>
    public static readonly StyledProperty<IInputRule?> RuleProperty = ValidatedTextBox.RuleProperty.AddOwner<ScanField>();
    public static readonly StyledProperty<InputKind> KindProperty = ValidatedTextBox.KindProperty.AddOwner<ScanField>();
    public static readonly StyledProperty<InputField?> FieldProperty = ValidatedTextBox.FieldProperty.AddOwner<ScanField>();

    public static readonly StyledProperty<string?> PlaceholderTextProperty =
        AvaloniaProperty.Register<ScanField, string?>(nameof(PlaceholderText));

    public static readonly StyledProperty<string?> BoxNameProperty =
        AvaloniaProperty.Register<ScanField, string?>(nameof(BoxName));

    /// <summary>
    /// What the corner shows instead of the search glyph while a mode is engaged.
    /// </summary>
    public static readonly StyledProperty<object?> ModeGlyphProperty =
        AvaloniaProperty.Register<ScanField, object?>(nameof(ModeGlyph));

    public static readonly StyledProperty<string?> ModeNameProperty =
        AvaloniaProperty.Register<ScanField, string?>(nameof(ModeName));

    public static readonly StyledProperty<bool> ShowModeSwitchProperty =
        AvaloniaProperty.Register<ScanField, bool>(nameof(ShowModeSwitch));

    public static readonly StyledProperty<string?> SwitchModeLabelProperty =
        AvaloniaProperty.Register<ScanField, string?>(nameof(SwitchModeLabel));

    public static readonly StyledProperty<string?> SwitchModeKeyProperty =
        AvaloniaProperty.Register<ScanField, string?>(nameof(SwitchModeKey));

    /// <summary>
    /// Raised by the switch affordance.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> SwitchModeRequestedEvent =
        RoutedEvent.Register<ScanField, RoutedEventArgs>(nameof(SwitchModeRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Whether the corner shows the search glyph — i.e. there is no engaged mode to mark.
    /// </summary>
    /// <remarks>
    /// A direct property, no backing field: the value derives purely from <see cref="ModeGlyph"/>.
    /// </remarks>
    public static readonly DirectProperty<ScanField, bool> ShowSearchIconProperty =
        AvaloniaProperty.RegisterDirect<ScanField, bool>(
            nameof(ShowSearchIcon),
            @field => @field.ShowSearchIcon);

    /// <summary>The template's inner box and its optional mode switch, found in OnApplyTemplate.</summary>
    private ValidatedTextBox? box;
    private Button? switchMode;

    public ScanField()
    {
        // The inner box is the real field. The wrapper itself declines the tab stop; focus it
        // does receive is passed on to the inner box.
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, false);
    }

    public event EventHandler<RoutedEventArgs>? SwitchModeRequested
    {
        add => AddHandler(SwitchModeRequestedEvent, value);
        remove => RemoveHandler(SwitchModeRequestedEvent, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IInputRule? Rule
    {
        get => GetValue(RuleProperty);
        set => SetValue(RuleProperty, value);
    }

    public InputKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public InputField? Field
    {
        get => GetValue(FieldProperty);
        set => SetValue(FieldProperty, value);
    }

    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public string? BoxName
    {
        get => GetValue(BoxNameProperty);
        set => SetValue(BoxNameProperty, value);
    }

    public object? ModeGlyph
    {
        get => GetValue(ModeGlyphProperty);
        set => SetValue(ModeGlyphProperty, value);
    }

    public string? ModeName
    {
        get => GetValue(ModeNameProperty);
        set => SetValue(ModeNameProperty, value);
    }

    public bool ShowModeSwitch
    {
        get => GetValue(ShowModeSwitchProperty);
        set => SetValue(ShowModeSwitchProperty, value);
    }

    public string? SwitchModeLabel
    {
        get => GetValue(SwitchModeLabelProperty);
        set => SetValue(SwitchModeLabelProperty, value);
    }

    public string? SwitchModeKey
    {
        get => GetValue(SwitchModeKeyProperty);
        set => SetValue(SwitchModeKeyProperty, value);
    }

    /// <summary>The wrapped field itself.</summary>
    public ValidatedTextBox Box
    {
        // Assigned only in OnApplyTemplate.
        get => box;
    }

    /// <summary>Whether the corner shows the search glyph — i.e. there is no engaged mode to mark.</summary>
    public bool ShowSearchIcon
    {
        get => ModeGlyph is null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The derived direct property is refreshed whenever the glyph it depends on changes.
        if (change.Property == ModeGlyphProperty)
        {
            // By this point ShowSearchIcon already reflects the new glyph, so the old value is
            // rebuilt from the old glyph.
            RaisePropertyChanged(
                ShowSearchIconProperty,
                oldValue: change.OldValue is null,
                newValue: ShowSearchIcon);
        }
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // The template is consulted again whenever it changes, so whatever switch it
        // supplied is released before the new one is wired.
        if (switchMode is not null)
        {
            // Detaching first stops an earlier template's button from still raising the event.
            switchMode.Click -= OnSwitchModeClicked;
        }

        // A template without the box is an error, but the mode switch is optional and may be
        // absent.
        box = e.NameScope.Find<ValidatedTextBox>(BoxPart)
            ?? throw new InvalidOperationException($"{nameof(ScanField)}'s template no longer supplies '{BoxPart}'.");
        // When the template has no switch, the field becomes null and nothing is wired.
        switchMode = e.NameScope.Find<Button>(SwitchPart);

        if (switchMode is not null)
        {
            switchMode.Click += OnSwitchModeClicked;
        }
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);

        // GotFocus also bubbles up from the inner box. Only focus that lands on the wrapper itself
        // is passed on, and it keeps the original navigation method.
        if (ReferenceEquals(e.Source, this))
        {
            // Before a template supplies the box, focus stays on the wrapper.
            box?.Focus(e.NavigationMethod);
        }
    }

    private void OnSwitchModeClicked(object? sender, RoutedEventArgs e)
    {
        // The click is handled here, so it does not bubble on as well.
        e.Handled = true;

        // The event's source is this control rather than the inner button, so outside handlers see
        // the ScanField.
        RaiseEvent(new RoutedEventArgs(SwitchModeRequestedEvent, this));
    }
}
