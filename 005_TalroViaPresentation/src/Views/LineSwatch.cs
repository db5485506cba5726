using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A short line sample, solid or broken, shown beside a chart series name.
/// </summary>
public sealed class LineSwatch : Control
{
    /// <summary>Identifies the <see cref="IsReturns"/> property.</summary>
    public static readonly StyledProperty<bool> IsReturnsProperty =
        AvaloniaProperty.Register<LineSwatch, bool>(nameof(IsReturns));

    /// <summary>
    /// Gets or sets whether this swatch stands for the returns series.
    /// </summary>
    public bool IsReturns
    {
        get => GetValue(IsReturnsProperty);
        set => SetValue(IsReturnsProperty, value);
    }

    /// <summary>Identifies the <see cref="Brush"/> property.</summary>
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<LineSwatch, IBrush?>(nameof(Brush));

    /// <summary>
    /// Identifies the <see cref="IsDashed"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> IsDashedProperty =
        AvaloniaProperty.Register<LineSwatch, bool>(nameof(IsDashed));

    static LineSwatch()
    {
        // Changing any of these three redraws the swatch, since its look depends on them.
        AffectsRender<LineSwatch>(BrushProperty, IsDashedProperty, IsReturnsProperty);
    }

    /// <summary>Gets or sets the brush the line is stroked with.</summary>
    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the line is broken rather than solid.
    /// </summary>
    public bool IsDashed
    {
        get => GetValue(IsDashedProperty);
        set => SetValue(IsDashedProperty, value);
    }

    /// <summary>
    /// The swatch always asks for 18 by 8, whatever space it is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new Size(18, 8);
}
