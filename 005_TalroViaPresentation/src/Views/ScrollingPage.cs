using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A vertically scrolling page whose content column can be capped in width, given a floor
/// height, and carry bands that stay pinned while the rows beneath scroll.
/// </summary>
/// <remarks>
/// Horizontal scrolling is disabled, so the content is measured against the width the page is
/// given rather than against infinity.
/// </remarks>
public sealed class ScrollingPage : Control
{
    /// <summary>
    /// Margin between a page and the window edges when the layout has no number of its own to
    /// give.
    /// </summary>
    public const double DefaultMargin = 24;

    /// <summary>
    /// Widest the page content becomes before it stops growing. Infinite lets it fill the
    /// allotment.
    /// </summary>
    public static readonly StyledProperty<double> ContentMaxWidthProperty =
        AvaloniaProperty.Register<ScrollingPage, double>(
            nameof(ContentMaxWidth),
            defaultValue: double.PositiveInfinity);

    /// <summary>
    /// Height the page must at least fill, or 0 for free height.
    /// </summary>
    public static readonly StyledProperty<double> FloorHeightProperty =
        AvaloniaProperty.Register<ScrollingPage, double>(nameof(FloorHeight), defaultValue: 0);

    /// <summary>
    /// Space between the viewport and the content column. It defaults to DefaultMargin on every
    /// side.
    /// </summary>
    public static readonly StyledProperty<Thickness> PagePaddingProperty =
        AvaloniaProperty.Register<ScrollingPage, Thickness>(
            nameof(PagePadding),
            defaultValue: new Thickness(DefaultMargin));

    /// <summary>
    /// Band pinned above the content, so heading and filter row stay visible while the rows
    /// beneath scroll.
    /// </summary>
    public static readonly StyledProperty<Border?> StickyTopProperty =
        AvaloniaProperty.Register<ScrollingPage, Border?>(nameof(StickyTop));

    /// <summary>
    /// Control pinned at the end of the viewport, so actions stay a click away while the rows
    /// beneath scroll.
    /// </summary>
    public static readonly StyledProperty<Control?> StickyEndProperty =
        AvaloniaProperty.Register<ScrollingPage, Control?>(nameof(StickyEnd));

    /// <summary>
    /// The nesting is scroller, then margin, then column. The column takes the width cap and floor
    /// height, and the margin takes the page padding.
    /// </summary>
    private readonly ScrollViewer scroller;
    private readonly Border margin;
    private readonly Border column;

    static ScrollingPage()
    {
        // A change to any of these re-runs measure, because each one alters the column's size or
        // position.
        Layoutable.AffectsMeasure<ScrollingPage>(
            ContentMaxWidthProperty,
            FloorHeightProperty,
            PagePaddingProperty);
    }

    public ScrollingPage()
    {
        column = new Border { HorizontalAlignment = HorizontalAlignment.Stretch };
        // This reads PagePadding's value at construction. Later changes reach the margin through
        // OnPropertyChanged.
        margin = new Border { Child = column, Padding = PagePadding };

        scroller = new ScrollViewer
        {
            Content = margin,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent,
        };

        // The scroller is added to both trees so it inherits styles and data context and is also
        // rendered and hit-tested.
        LogicalChildren.Add(scroller);
        VisualChildren.Add(scroller);
    }

    /// <summary>
    /// The page's content, hosted in the width-capped column.
    /// </summary>
    [Content]
    public Control? Content
    {
        get => column.Child;
        set => column.Child = value;
    }

    /// <summary>
    /// The page's scroller.
    /// </summary>
    public ScrollViewer Scroller => scroller;

    public double ContentMaxWidth
    {
        get => GetValue(ContentMaxWidthProperty);
        set => SetValue(ContentMaxWidthProperty, value);
    }

    public double FloorHeight
    {
        get => GetValue(FloorHeightProperty);
        set => SetValue(FloorHeightProperty, value);
    }

    public Thickness PagePadding
    {
        get => GetValue(PagePaddingProperty);
        set => SetValue(PagePaddingProperty, value);
    }

    public Border? StickyTop
    {
        get => GetValue(StickyTopProperty);
        set => SetValue(StickyTopProperty, value);
    }

    public Control? StickyEnd
    {
        get => GetValue(StickyEndProperty);
        set => SetValue(StickyEndProperty, value);
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == StickyTopProperty)
        {
            // The sticky bands are handed to the scroller rather than hosted in this control.
            ScrollHold.SetStickyTop(scroller, StickyTop);
        }
        else if (change.Property == StickyEndProperty)
        {
            ScrollHold.SetStickyEnd(scroller, StickyEnd);
        }
        else if (change.Property == ContentMaxWidthProperty)
        {
            // An infinite value leaves the column uncapped, so it fills the width the disabled
            // horizontal scrollbar gives it.
            column.MaxWidth = ContentMaxWidth;
        }
        else if (change.Property == FloorHeightProperty)
        {
            // A value of 0 imposes no floor.
            column.MinHeight = FloorHeight;
        }
        else if (change.Property == PagePaddingProperty)
        {
            margin.Padding = PagePadding;
        }
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        // The page's desired size is the scroller's desired size for the same available size.
        scroller.Measure(availableSize);
        return scroller.DesiredSize;
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        // The scroller always fills the page's whole final rectangle.
        scroller.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
