/*
 * A templated search box whose template must supply PART_Box and PART_Clear. Each template
 * application looks both parts up again, moves the clear button's Click handler to the new button
 * and reapplies the Tab stop setting. Changes to Text keep the read-only HasText flag current, and
 * that flag decides whether Escape clears. A tunnelling KeyDown handler on the composite acts on
 * Escape and Enter before the inner box sees them. Focus that lands on the composite itself is
 * passed on to the box.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Search input with a trailing clear button.
/// </summary>
/// <remarks>
/// <para>Escape clears when text is present; when the box is empty Escape is left to bubble to
/// the view host.</para>
/// <para>Enter raises <see cref="TextCommittedEvent"/>.</para>
/// <para>Callers that need the box and clear button out of the Tab order set
/// <see cref="BoxIsTabStop"/> false.</para>
/// </remarks>
public sealed partial class SearchField : TemplatedControl
{
    /// <summary>
    /// Binds two-way by default, so clearing by Escape or the clear button writes string.Empty back
    /// to a bound source.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<SearchField, string?>(
            nameof(Text),
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> PlaceholderProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(Placeholder));

    public static readonly StyledProperty<string?> KeyHintProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(KeyHint));

    public static readonly StyledProperty<string?> ClearLabelProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(ClearLabel));

    public static readonly StyledProperty<string?> AccessibleNameProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(AccessibleName));

    public static readonly StyledProperty<bool> BoxIsTabStopProperty =
        AvaloniaProperty.Register<SearchField, bool>(nameof(BoxIsTabStop), defaultValue: true);

    /// <summary>
    /// Read-only and derived: hasText is written only in OnPropertyChanged, from Text.
    /// </summary>
    public static readonly DirectProperty<SearchField, bool> HasTextProperty =
        AvaloniaProperty.RegisterDirect<SearchField, bool>(
            nameof(HasText),
            search => search.hasText);

    public static readonly DirectProperty<SearchField, bool> HasKeyHintProperty =
        AvaloniaProperty.RegisterDirect<SearchField, bool>(
            nameof(HasKeyHint),
            search => search.hasKeyHint);

    /// <summary>
    /// Bubbles, so any ancestor can listen for commits from a SearchField beneath it.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> TextCommittedEvent =
        RoutedEvent.Register<SearchField, RoutedEventArgs>(
            nameof(TextCommitted),
            RoutingStrategies.Bubble);

    private const string BoxPart = "PART_Box";
    private const string ClearPart = "PART_Clear";

    /// <summary>
    /// These fields back the direct properties and are written only through SetAndRaise, so
    /// bindings get change notifications.
    /// </summary>
    private bool hasText;
    private bool hasKeyHint;
    private ValidatedTextBox? box;
    private Button? clear;

    public SearchField()
    {
        Focusable = true;

        // The composite itself is no Tab stop; focus that lands on it is forwarded to the box.
        KeyboardNavigation.SetIsTabStop(this, false);

        // Tunnel routing lets the composite see Escape and Enter before the inner box handles
        // them. With handledEventsToo false, keys that an ancestor already handled while
        // tunnelling are skipped.
        AddHandler(
            InputElement.KeyDownEvent,
            OnPreviewKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    public event EventHandler<RoutedEventArgs>? TextCommitted
    {
        add => AddHandler(TextCommittedEvent, value);
        remove => RemoveHandler(TextCommittedEvent, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Placeholder
    {
        get => GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string? KeyHint
    {
        get => GetValue(KeyHintProperty);
        set => SetValue(KeyHintProperty, value);
    }

    public string? ClearLabel
    {
        get => GetValue(ClearLabelProperty);
        set => SetValue(ClearLabelProperty, value);
    }

    public string? AccessibleName
    {
        get => GetValue(AccessibleNameProperty);
        set => SetValue(AccessibleNameProperty, value);
    }

    public bool BoxIsTabStop
    {
        get => GetValue(BoxIsTabStopProperty);
        set => SetValue(BoxIsTabStopProperty, value);
    }

    public bool HasText => hasText;

    public bool HasKeyHint => hasKeyHint;

    public ValidatedTextBox? Box => box;

    /// <summary>
    /// Moves focus to the validated input inside this composite.
    /// </summary>
    public void FocusInput()
    {
        // Before the template is applied, box is null. ApplyTemplate creates the parts, so a call
        // made before the first layout can still focus. If the template has no PART_Box, nothing
        // is focused.
        if (box is null)
        {
            ApplyTemplate();
        }

        box?.Focus();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Unhooks the previous button so that a re-templated control keeps no handler on a
        // discarded button.
        if (clear is not null)
        {
            clear.Click -= OnClearClicked;
        }

        box = e.NameScope.Find<ValidatedTextBox>(BoxPart);
        clear = e.NameScope.Find<Button>(ClearPart);

        if (clear is not null)
        {
            clear.Click += OnClearClicked;
        }

        // The parts are new instances after templating and do not carry the earlier IsTabStop
        // values, so the setting is applied again.
        ApplyBoxTabStop();
    }

    private void ApplyBoxTabStop()
    {
        // When true, the local values are cleared rather than set to true, so the defaults or
        // styles decide again.
        if (BoxIsTabStop)
        {
            box?.ClearValue(InputElement.IsTabStopProperty);
            clear?.ClearValue(InputElement.IsTabStopProperty);
            return;
        }

        if (box is not null)
        {
            box.IsTabStop = false;
        }

        if (clear is not null)
        {
            clear.IsTabStop = false;
        }
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);

        // Focus pushed onto the composite is forwarded so the box owns the caret.
        if (ReferenceEquals(e.Source, this))
        {
            // Passing the navigation method on gives the box the same method, such as Tab or
            // pointer, that brought focus to the composite.
            box?.Focus(e.NavigationMethod);
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TextProperty)
        {
            // For example, null or "" gives false, while " " gives true.
            SetAndRaise(HasTextProperty, ref hasText, !string.IsNullOrEmpty(Text));
        }
        else if (change.Property == KeyHintProperty)
        {
            SetAndRaise(HasKeyHintProperty, ref hasKeyHint, !string.IsNullOrEmpty(KeyHint));
        }
        else if (change.Property == BoxIsTabStopProperty)
        {
            ApplyBoxTabStop();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // When disabled, every key passes through unhandled.
        if (!IsEnabled)
        {
            return;
        }

        if (e.Key == Key.Escape && hasText)
        {
            Text = string.Empty;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is raised and handled whether or not there is text, so the inner box never
            // receives Enter.
            RaiseEvent(new RoutedEventArgs(TextCommittedEvent));
            e.Handled = true;
        }
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        // Focus returns to the box after clearing so typing can resume. Marking the click handled
        // stops it from bubbling further.
        Text = string.Empty;
        box?.Focus();
        e.Handled = true;
    }
}
