/*
 * A templated Avalonia control that shows the outcome of an operation as a card, with a tone, an
 * optional icon, a headline and message, tiles, a notice, a problems section and two action
 * buttons, all exposed as styled properties for the control template to bind. When a template is
 * applied, the control looks up two buttons by part name and turns their clicks into its own
 * bubbling routed events. A parent can therefore react to either action without knowing the
 * template's layout. A read-only direct property exposes the glyph held in a private field.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

public sealed class ResultSummaryCard : TemplatedControl
{
    /// <summary>
    /// Part names the template gives its buttons. A template without a Button of a given name
    /// simply gets no click wiring for that button.
    /// </summary>
    private const string PrimaryPart = "PART_Primary";
    private const string SecondaryPart = "PART_Secondary";

    /// <summary>
    /// Defaults to Success, so a card with no tone set reads as a success outcome.
    /// </summary>
    public static readonly StyledProperty<ResultTone> ToneProperty =
        AvaloniaProperty.Register<ResultSummaryCard, ResultTone>(
            nameof(Tone),
            defaultValue: ResultTone.Success);

    /// <summary>
    /// Nullable so that "no glyph chosen" stays distinct from every Symbol value.
    /// </summary>
    public static readonly StyledProperty<Symbol?> GlyphProperty =
        AvaloniaProperty.Register<ResultSummaryCard, Symbol?>(nameof(Glyph), null);

    public static readonly StyledProperty<string?> HeadlineProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(Headline), null);

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(Message), null);

    public static readonly StyledProperty<System.Collections.Generic.IReadOnlyList<ResultTile>?> TilesProperty =
        AvaloniaProperty.Register<ResultSummaryCard,
            System.Collections.Generic.IReadOnlyList<ResultTile>?>(
            nameof(Tiles), null);

    public static readonly StyledProperty<string?> NoticeTextProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(NoticeText), null);

    public static readonly StyledProperty<string?> ProblemsHeadingProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(ProblemsHeading), null);

    /// <summary>
    /// Typed as object so the template can host any content here, such as a list or a control.
    /// </summary>
    public static readonly StyledProperty<object?> ProblemsProperty =
        AvaloniaProperty.Register<ResultSummaryCard, object?>(nameof(Problems), null);

    public static readonly StyledProperty<string?> PrimaryTextProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(PrimaryText), null);

    public static readonly StyledProperty<string?> SecondaryTextProperty =
        AvaloniaProperty.Register<ResultSummaryCard, string?>(nameof(SecondaryText), null);

    public static readonly StyledProperty<ICommand?> PrimaryCommandProperty =
        AvaloniaProperty.Register<ResultSummaryCard, ICommand?>(nameof(PrimaryCommand), null);

    public static readonly StyledProperty<ICommand?> SecondaryCommandProperty =
        AvaloniaProperty.Register<ResultSummaryCard, ICommand?>(nameof(SecondaryCommand), null);

    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<ResultSummaryCard, object?>(nameof(Actions), null);

    /// <summary>
    /// The getter reads the effectiveGlyph field directly rather than the styled value store. It is
    /// registered with a getter only, so bindings can read it but cannot set it.
    /// </summary>
    public static readonly DirectProperty<ResultSummaryCard, Symbol> EffectiveGlyphProperty =
        AvaloniaProperty.RegisterDirect<ResultSummaryCard, Symbol>(
            nameof(EffectiveGlyph), card => card.effectiveGlyph);

    /// <summary>
    /// Bubbles, so a handler on any ancestor element can catch the request as it travels up the
    /// visual tree.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> PrimaryRequestedEvent =
        RoutedEvent.Register<ResultSummaryCard, RoutedEventArgs>(
            nameof(PrimaryRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> SecondaryRequestedEvent =
        RoutedEvent.Register<ResultSummaryCard, RoutedEventArgs>(
            nameof(SecondaryRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Starts as Checkmark, the same symbol GlyphOf returns for the default Success tone.
    /// </summary>
    private Symbol effectiveGlyph = Symbol.Checkmark;

    public ResultSummaryCard()
    {
    }

    /// <summary>
    /// CLR wrapper over the routed event, so subscribing with += registers a handler in Avalonia's
    /// routed-event system.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? PrimaryRequested
    {
        add => AddHandler(PrimaryRequestedEvent, value);
        remove => RemoveHandler(PrimaryRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? SecondaryRequested
    {
        add => AddHandler(SecondaryRequestedEvent, value);
        remove => RemoveHandler(SecondaryRequestedEvent, value);
    }

    public ResultTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public Symbol? Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string? Headline
    {
        get => GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public System.Collections.Generic.IReadOnlyList<ResultTile>? Tiles
    {
        get => GetValue(TilesProperty);
        set => SetValue(TilesProperty, value);
    }

    public string? NoticeText
    {
        get => GetValue(NoticeTextProperty);
        set => SetValue(NoticeTextProperty, value);
    }

    public string? ProblemsHeading
    {
        get => GetValue(ProblemsHeadingProperty);
        set => SetValue(ProblemsHeadingProperty, value);
    }

    public object? Problems
    {
        get => GetValue(ProblemsProperty);
        set => SetValue(ProblemsProperty, value);
    }

    public string? PrimaryText
    {
        get => GetValue(PrimaryTextProperty);
        set => SetValue(PrimaryTextProperty, value);
    }

    public string? SecondaryText
    {
        get => GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public ICommand? PrimaryCommand
    {
        get => GetValue(PrimaryCommandProperty);
        set => SetValue(PrimaryCommandProperty, value);
    }

    public ICommand? SecondaryCommand
    {
        get => GetValue(SecondaryCommandProperty);
        set => SetValue(SecondaryCommandProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// CLR accessor for EffectiveGlyphProperty, returning the same field that the property's getter
    /// reads.
    /// </summary>
    public Symbol EffectiveGlyph => effectiveGlyph;

    /// <summary>
    /// Maps Warning to Warning and Danger to ErrorCircle. Every other tone, including Success,
    /// falls through to Checkmark.
    /// </summary>
    private static Symbol GlyphOf(ResultTone tone) => tone switch
    {
        ResultTone.Warning => Symbol.Warning,
        ResultTone.Danger => Symbol.ErrorCircle,
        _ => Symbol.Checkmark,
    };

    /// <summary>
    /// Runs each time a template is applied, and the template's named parts are found through the
    /// name scope carried by e.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // The "is { }" pattern skips the wiring when the part is absent or is not a Button, so a
        // template can leave out either button.
        if (e.NameScope.Find<Button>(PrimaryPart) is { } primary) primary.Click += OnPrimary;
        if (e.NameScope.Find<Button>(SecondaryPart) is { } secondary) secondary.Click += OnSecondary;
    }

    private void OnPrimary(object? sender, RoutedEventArgs e)
    {
        // Uses this card as the event source, so handlers see the card rather than the inner
        // button as the origin of the request.
        RaiseEvent(new RoutedEventArgs(PrimaryRequestedEvent, this));
    }

    private void OnSecondary(object? sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(SecondaryRequestedEvent, this));
    }
}
