/*
 * A balance figure whose styled properties feed two read-only values for its template: HasCaption,
 * worked out again whenever Caption changes, and EffectiveTextAlignment, worked out again whenever
 * TextAlignment or the flow direction changes. OnPropertyChanged keeps both in step and raises
 * their change notices through SetAndRaise, while Resolve does the Start and End swap for
 * right-to-left flow. Unless set, a figure is shown strong, with Direction Clear and alignment
 * End.
 */
namespace TalroVia.Presentation.Views;

/// <summary>
/// A balance figure with an optional caption, styled by the direction of the balance and by
/// whether it is shown strong.
/// </summary>
public sealed class BalanceText : Avalonia.Controls.Primitives.TemplatedControl
{
    public static readonly Avalonia.StyledProperty<string?> TextProperty =
        Avalonia.AvaloniaProperty.Register<BalanceText, string?>(nameof(Text));

    /// <summary>
    /// The label shown with the figure. Empty shows none.
    /// </summary>
    public static readonly Avalonia.StyledProperty<string?> CaptionProperty =
        Avalonia.AvaloniaProperty.Register<BalanceText, string?>(nameof(Caption));

    public static readonly Avalonia.StyledProperty<BalanceDirection> DirectionProperty =
        Avalonia.AvaloniaProperty.Register<BalanceText, BalanceDirection>(
            nameof(Direction), BalanceDirection.Clear);

    public static readonly Avalonia.StyledProperty<bool> IsStrongProperty =
        Avalonia.AvaloniaProperty.Register<BalanceText, bool>(nameof(IsStrong), defaultValue: true);

    /// <summary>
    /// Where the text sits. Under a right-to-left flow direction, Start and End swap in
    /// <see cref="EffectiveTextAlignment"/>.
    /// </summary>
    public static readonly Avalonia.StyledProperty<Avalonia.Media.TextAlignment> TextAlignmentProperty =
        Avalonia.AvaloniaProperty.Register<BalanceText, Avalonia.Media.TextAlignment>(
            nameof(TextAlignment), Avalonia.Media.TextAlignment.End);

    /// <summary>
    /// Read-only to bindings; its value lives in hasCaption and is changed only in
    /// OnPropertyChanged.
    /// </summary>
    public static readonly Avalonia.DirectProperty<BalanceText, bool> HasCaptionProperty =
        Avalonia.AvaloniaProperty.RegisterDirect<BalanceText, bool>(
            nameof(HasCaption), text => text.hasCaption);

    private bool hasCaption;

    /// <summary>
    /// Read-only as well; its value lives in effectiveTextAlignment and is changed only in
    /// OnPropertyChanged.
    /// </summary>
    public static readonly Avalonia.DirectProperty<BalanceText, Avalonia.Media.TextAlignment>
        EffectiveTextAlignmentProperty =
            Avalonia.AvaloniaProperty.RegisterDirect<BalanceText, Avalonia.Media.TextAlignment>(
                nameof(EffectiveTextAlignment),
                text => text.effectiveTextAlignment,
                unsetValue: Avalonia.Media.TextAlignment.Left);

    /// <summary>
    /// Starts at End, the same as the TextAlignment default, so the derived value agrees with the
    /// default until a change is seen.
    /// </summary>
    private Avalonia.Media.TextAlignment effectiveTextAlignment = Avalonia.Media.TextAlignment.End;

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Caption
    {
        get => GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public BalanceDirection Direction
    {
        get => GetValue(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    public bool IsStrong
    {
        get => GetValue(IsStrongProperty);
        set => SetValue(IsStrongProperty, value);
    }

    public Avalonia.Media.TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    public bool HasCaption => hasCaption;

    public Avalonia.Media.TextAlignment EffectiveTextAlignment => effectiveTextAlignment;

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CaptionProperty)
        {
            // Null and empty both count as no caption: Caption "" gives false, and Caption "Due"
            // gives true.
            SetAndRaise(HasCaptionProperty, ref hasCaption, !string.IsNullOrEmpty(Caption));
        }
        else if (change.Property == TextAlignmentProperty
                 || change.Property == Avalonia.Visual.FlowDirectionProperty)
        {
            // Resolve takes both current values whichever of the two changed, so TextAlignment End
            // under RightToLeft gives Start, and switching the flow back to left-to-right gives
            // End again.
            SetAndRaise(
                EffectiveTextAlignmentProperty,
                ref effectiveTextAlignment,
                Resolve(TextAlignment, FlowDirection));
        }
    }

    private static Avalonia.Media.TextAlignment Resolve(
        Avalonia.Media.TextAlignment alignment,
        Avalonia.Media.FlowDirection flow)
    {
        // Any flow other than right-to-left leaves the alignment as given.
        if (flow != Avalonia.Media.FlowDirection.RightToLeft)
        {
            return alignment;
        }

        // Only Start and End depend on the reading direction; Left, Right, Center and the other
        // values name fixed sides and pass through unchanged.
        return alignment switch
        {
            Avalonia.Media.TextAlignment.Start => Avalonia.Media.TextAlignment.End,
            Avalonia.Media.TextAlignment.End => Avalonia.Media.TextAlignment.Start,
            _ => alignment,
        };
    }
}
