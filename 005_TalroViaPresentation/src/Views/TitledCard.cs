using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace TalroVia.Presentation.Views;

/// <summary>A titled card as a TEMPLATED control: a caption strip above the body, outlined and
/// hairline-separated the way a settings group is. It is a <see cref="ContentControl"/> rather
/// than a <see cref="Panel"/>, so a card wraps any control, and the control asks nothing of a
/// card, not even that it sits in one.</summary>
public sealed class TitledCard : ContentControl
{
    /// <summary>The caption strip's title.</summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<TitledCard, string?>(nameof(Title));

    /// <summary>The strip's subordinate line.</summary>
    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<TitledCard, string?>(nameof(Caption));

    /// <summary>Content at the strip's trailing edge: a badge, a settled-count.</summary>
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<TitledCard, object?>(nameof(HeaderContent));

    /// <summary>The strip below the body: a receipt validity line, and so on.</summary>
    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<TitledCard, object?>(nameof(Footer));

    /// <summary>
    /// These flags back the read-only direct properties below, which the template binds to collapse
    /// empty strips.
    /// </summary>
    private bool hasHeader;
    private bool hasCaption;
    private bool hasFooter;

    /// <summary>The caption strip's title.</summary>
    public string? Title
    {
        // Styled properties, so a style or binding can set the title as well as code.
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>The strip's subordinate line.</summary>
    public string? Caption
    {
        get => GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    /// <summary>Content at the strip's trailing edge.</summary>
    public object? HeaderContent
    {
        // Any object; the template's presenter decides how it is drawn, so a control or a plain
        // string both work.
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    /// <summary>The strip below the body: a receipt's validity line, and the like.</summary>
    public object? Footer
    {
        // The footer strip is shown only when HasFooter is true, whatever this holds.
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>Whether the strip is shown, so the template can collapse a header-less card
    /// to its bare body.</summary>
    public static readonly DirectProperty<TitledCard, bool> HasHeaderProperty =
        AvaloniaProperty.RegisterDirect<TitledCard, bool>(nameof(HasHeader), card => card.hasHeader);

    /// <summary>Whether the strip is shown at all.</summary>
    public bool HasHeader => this.hasHeader;

    /// <summary>Whether the subordinate caption line is shown.</summary>
    public static readonly DirectProperty<TitledCard, bool> HasCaptionProperty =
        AvaloniaProperty.RegisterDirect<TitledCard, bool>(nameof(HasCaption), card => card.hasCaption);

    /// <summary>Whether the caption line is shown.</summary>
    public bool HasCaption => this.hasCaption;

    /// <summary>Whether the footer strip is shown.</summary>
    public static readonly DirectProperty<TitledCard, bool> HasFooterProperty =
        AvaloniaProperty.RegisterDirect<TitledCard, bool>(nameof(HasFooter), card => card.hasFooter);

    /// <summary>Whether the footer strip is shown at all.</summary>
    public bool HasFooter => this.hasFooter;
}
