using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// <summary>The full-window page for a state the cashier waits out. The caller gives it a tone, a
/// glyph and what to say; the body is content, so it rides a ContentControl, and a footer can dock
/// whatever the cashier can still do meanwhile.</summary>
public sealed class NoticePage : ContentControl
{
    /// <summary>What colour the glyph is; brand by default.</summary>
    public static readonly StyledProperty<NoticeTone> ToneProperty =
        AvaloniaProperty.Register<NoticePage, NoticeTone>(nameof(Tone), NoticeTone.Brand);

    /// <summary>The round tile's glyph; the caller's glyph says which waiting this is.</summary>
    public static readonly StyledProperty<Symbol> GlyphProperty =
        AvaloniaProperty.Register<NoticePage, Symbol>(nameof(Glyph), (Symbol)162);

    /// <summary>The one line of what is happening.</summary>
    public static readonly StyledProperty<string?> HeadingProperty =
        AvaloniaProperty.Register<NoticePage, string?>(nameof(Heading));

    /// <summary>Second line — what it needs or what to do.</summary>
    public static readonly StyledProperty<string?> BodyProperty =
        AvaloniaProperty.Register<NoticePage, string?>(nameof(Body));

    /// <summary>Third line — what the cashier can still do meanwhile.</summary>
    public static readonly StyledProperty<string?> NoteProperty =
        AvaloniaProperty.Register<NoticePage, string?>(nameof(Note));

    /// <summary>Whether the spinner is shown. Default off.</summary>
    public static readonly StyledProperty<bool> IsWaitingProperty =
        AvaloniaProperty.Register<NoticePage, bool>(nameof(IsWaiting));

    /// <summary>A dock under the note for what the cashier can still do while the page waits;
    /// object, so it carries a control, not just a string.</summary>
    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<NoticePage, object?>(nameof(Footer));

    /// <summary>
    /// Every notice page marks itself full-window as soon as it is constructed, before any caller
    /// sets a property.
    /// </summary>
    public NoticePage()
    {
        FullWindowStep.SetIsFullWindow(this, true);
        Template = Layout;
    }

    protected override Type StyleKeyOverride => typeof(NoticePage);

    /// <summary>The glyph, the spinner while waiting, the three lines, the content and the footer, centred.</summary>
    private static readonly FuncControlTemplate<NoticePage> Layout = new((owner, scope) =>
    {
        var glyph = new FluentIcons.Avalonia.SymbolIcon { FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center };
        glyph.Bind(FluentIcons.Avalonia.SymbolIcon.SymbolProperty, new TemplateBinding(GlyphProperty));
        var spinner = new ProgressBar { IsIndeterminate = true, Width = 160, HorizontalAlignment = HorizontalAlignment.Center };
        spinner.Bind(IsVisibleProperty, new TemplateBinding(IsWaitingProperty));
        TextBlock Line(StyledProperty<string?> property, double size, FontWeight weight)
        {
            var line = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            line.Bind(TextBlock.TextProperty, new TemplateBinding(property));
            line.Bind(IsVisibleProperty, new TemplateBinding(property) { Converter = StringConverters.IsNotNullOrEmpty });
            return line;
        }

        var body = new ContentPresenter { Name = "PART_ContentPresenter", HorizontalAlignment = HorizontalAlignment.Center };
        body.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        body.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register(body.Name, body);
        var footer = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Center };
        footer.Bind(ContentPresenter.ContentProperty, new TemplateBinding(FooterProperty));
        return new StackPanel
        {
            Spacing = 16,
            MaxWidth = 560,
            Margin = new Thickness(32, 48),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { glyph, spinner, Line(HeadingProperty, 24, FontWeight.SemiBold), Line(BodyProperty, 15, FontWeight.Normal),
                Line(NoteProperty, 13, FontWeight.Normal), body, footer },
        };
    });

    /// <summary>
    /// Tone defaults to Brand, so a page given no tone still colours its glyph.
    /// </summary>
    public NoticeTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public Symbol Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Heading, Body and Note default to null, and any of them may stay unset.
    /// </summary>
    public string? Heading
    {
        get => GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    public string? Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public string? Note
    {
        get => GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    /// <summary>
    /// IsWaiting defaults to false, so the spinner shows only when a caller turns it on.
    /// </summary>
    public bool IsWaiting
    {
        get => GetValue(IsWaitingProperty);
        set => SetValue(IsWaitingProperty, value);
    }

    /// <summary>
    /// Footer is typed object, so a caller can dock a whole control here, not just a string.
    /// </summary>
    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }
}
