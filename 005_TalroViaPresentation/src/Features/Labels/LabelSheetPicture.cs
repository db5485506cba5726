using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The picture of a label page: the sheet, with its cells drawn where they really sit
/// ("the paper looks like the paper"). On the designer it shows which cells printing starts
/// a new page at ("used ones are greyed out"); on the print options it's also clickable, and
/// clicking a cell starts printing there. Drawn in code rather than as twenty buttons, so the
/// page behind it keeps its own drag gesture.
/// </summary>
[EditionFeature(Feature.CustomLabels)]
public sealed class LabelSheetPicture : Control
{
    /// <summary>The first cell this print run fills — drawn tinted.</summary>
    public static readonly StyledProperty<int> FillFromProperty =
        AvaloniaProperty.Register<LabelSheetPicture, int>(nameof(FillFrom));

    /// <summary>How many cells the run fills.</summary>
    public static readonly StyledProperty<int> FillCountProperty =
        AvaloniaProperty.Register<LabelSheetPicture, int>(nameof(FillCount));

    /// <summary>The page.</summary>
    public static readonly StyledProperty<LabelPageLayout?> LayoutProperty =
        AvaloniaProperty.Register<LabelSheetPicture, LabelPageLayout?>(nameof(Layout));

    /// <summary>The cell printing would start at.</summary>
    public static readonly StyledProperty<int> StartLabelProperty =
        AvaloniaProperty.Register<LabelSheetPicture, int>(nameof(StartLabel));

    /// <summary>Whether the user may click a cell to choose — the picture mode, as opposed to
    /// the draggable preview above it.</summary>
    public static readonly StyledProperty<bool> IsPickerProperty =
        AvaloniaProperty.Register<LabelSheetPicture, bool>(nameof(IsPicker));

    /// <summary>A cell was chosen.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> LabelChosenEvent =
        RoutedEvent.Register<LabelSheetPicture, RoutedEventArgs>(nameof(LabelChosen), RoutingStrategies.Bubble);

    /// <summary>The page as it prints, drawn on the sheet under the cells.</summary>
    public static readonly StyledProperty<IImage?> PictureProperty =
        AvaloniaProperty.Register<LabelSheetPicture, IImage?>(nameof(Picture));

    private int hovered;

    // A change to any of these draws the sheet again.
    static LabelSheetPicture() => AffectsRender<LabelSheetPicture>(
        FillFromProperty, FillCountProperty, LayoutProperty, StartLabelProperty, IsPickerProperty, PictureProperty);

    /// <summary>The page as it prints, drawn on the sheet under the cells.</summary>
    public IImage? Picture
    {
        get => GetValue(PictureProperty);
        set => SetValue(PictureProperty, value);
    }

    /// <summary>Raised when a cell is chosen.</summary>
    public event EventHandler<RoutedEventArgs> LabelChosen
    {
        add => AddHandler(LabelChosenEvent, value);
        remove => RemoveHandler(LabelChosenEvent, value);
    }

    /// <summary>The first cell this print run fills — drawn tinted.</summary>
    public int FillFrom
    {
        get => GetValue(FillFromProperty);
        set => SetValue(FillFromProperty, value);
    }

    /// <summary>How many cells the run fills.</summary>
    public int FillCount
    {
        get => GetValue(FillCountProperty);
        set => SetValue(FillCountProperty, value);
    }

    /// <summary>The page.</summary>
    public LabelPageLayout? Layout
    {
        get => GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    /// <summary>The cell printing would start at.</summary>
    public int StartLabel
    {
        get => GetValue(StartLabelProperty);
        set => SetValue(StartLabelProperty, value);
    }

    /// <summary>Whether the user may click a cell to choose.</summary>
    public bool IsPicker
    {
        get => GetValue(IsPickerProperty);
        set => SetValue(IsPickerProperty, value);
    }

    /// <summary>The cell the user chose; 0 until one is.</summary>
    public int ChosenLabel { get; private set; }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        // An A4 page's proportions; 290 wide when the parent leaves the width open.
        var width = double.IsInfinity(availableSize.Width) ? 290 : availableSize.Width;
        // The height follows the A4 ratio whatever page is set. At the 290 fallback width the
        // control asks for 290 × 297 / 210 ≈ 410 tall.
        return new Size(width, width * 297 / 210);
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        var rect = new Rect(Bounds.Size);

        // A transparent fill over the whole bounds, drawn before the sheet.
        context.DrawRectangle(Brushes.Transparent, null, rect);

        var layout = Layout;
        // With no page, or a zero width, only the blank sheet is drawn; the check also keeps the
        // scale from dividing by zero.
        if (layout is null || layout.PageWidthMicrometres <= 0)
        {
            context.DrawRectangle(Brushes.White, new Pen(Brush("BorderStrongBrush"), 1), rect);
            return;
        }

        // One scale serves both axes, so cells keep their real proportions; it is the smaller of
        // the width's and the height's, so the whole page stays inside the frame.
        var scale = Scale(layout);
        var sheet = new Rect(0, 0, layout.PageWidthMicrometres * scale, layout.PageHeightMicrometres * scale);
        context.DrawRectangle(Brushes.White, new Pen(Brush("BorderStrongBrush"), 1), sheet);
        if (Picture is { } picture)
        {
            context.DrawImage(picture, sheet);
        }
        var blank = Brush("SurfaceMutedBrush");
        var tint = Brush("BrarivanBrandTintBrush");
        var stroke = new Pen(Brush("BorderStrongBrush"));
        var accent = new Pen(Brush("BrandPrimaryBrush"));
        var ink = Brush("BrarivanText2Brush");
        var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

        foreach (var cell in layout.Cells)
        {
            var cellRect = CellRect(cell, scale);
            // A start cell is only marked in picker mode; on the designer the fill tint alone
            // shows the run.
            var chosen = IsPicker && cell.Index == StartLabel;
            // The fill range is half-open. FillFrom 3 with FillCount 4 tints cells 3, 4, 5 and 6,
            // and a count of 0 tints nothing.
            var inFill = cell.Index >= FillFrom && cell.Index < FillFrom + FillCount;

            context.DrawRectangle(
                inFill && Picture is null ? tint : null,
                inFill ? accent : stroke,
                cellRect.Deflate(0.5),
                2,
                2);

            // "The used ones are greyed out" — so the user sees what's left.
            if (IsPicker && cell.Used)
            {
                // The grey is drawn at 0.85 opacity over the tint and outline, so a used cell
                // still shows faintly what is under it.
                using (context.PushOpacity(0.85))
                {
                    context.DrawRectangle(blank, null, cellRect);
                }
            }

            // `&&` binds tighter than `||`. A used cell shows its number only in picker mode, and
            // the chosen cell always shows it.
            if (IsPicker && cell.Used || chosen)
            {
                var number = new FormattedText(
                    cell.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface, 11,
                    chosen ? Brush("BrandPrimaryBrush") : ink);

                context.DrawText(
                    number,
                    new Point(
                        cellRect.X + ((cellRect.Width - number.Width) / 2),
                        cellRect.Y + ((cellRect.Height - number.Height) / 2)));
            }

            // The chosen outline takes the place of the hover outline. A hovered cell is outlined
            // only when it is unused and not chosen.
            if (chosen)
            {
                context.DrawRectangle(null, new Pen(Brush("BrandPrimaryBrush"), 2), cellRect.Deflate(1));
            }
            else if (IsPicker && hovered == cell.Index && !cell.Used)
            {
                context.DrawRectangle(
                    null,
                    new Pen(Brush("BrandPrimaryBrush"), 1, DashStyle.Dash),
                    cellRect.Deflate(1));
            }
        }

        // A focus ring inset from the sheet's edge; without focus, no ring.
        if (IsFocused && IsPicker)
        {
            context.DrawRectangle(null, new Pen(Brush("BrandPrimaryBrush"), 2), rect.Deflate(1));
        }
    }

    /// <inheritdoc />
    protected override void OnGotFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // The focus ring is drawn in Render, so gaining focus needs a redraw to show it.
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnLostFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        // Losing focus redraws too, so the ring goes away.
        InvalidateVisual();
    }

    /// <summary>
    /// Start printing at `label` — the common path of a click and of Enter on the focused page.
    /// </summary>
    private void Choose(int label)
    {
        // ChosenLabel is set before the event is raised, so handlers read the new cell.
        ChosenLabel = label;
        RaiseEvent(new RoutedEventArgs(LabelChosenEvent));
    }

    private int CellAt(Point point)
    {
        var layout = Layout;
        if (layout is null || layout.PageWidthMicrometres <= 0)
        {
            // 0 is the answer for "no cell here", the same value ChosenLabel holds before any
            // choice.
            return 0;
        }

        // This is the same scale as Render, so a click lands on the cell drawn under it.
        var scale = Scale(layout);
        foreach (var cell in layout.Cells)
        {
            // Cells are tested in layout order, and the first cell containing the point wins.
            if (CellRect(cell, scale).Contains(point))
            {
                return cell.Index;
            }
        }

        return 0;
    }

    private double Scale(LabelPageLayout layout)
        => layout.PageHeightMicrometres > 0
            ? Math.Min(Bounds.Width / layout.PageWidthMicrometres, Bounds.Height / layout.PageHeightMicrometres)
            : Bounds.Width / layout.PageWidthMicrometres;

    private static Rect CellRect(LabelPageCell cell, double scale)
        => new(
            cell.XMicrometres * scale,
            cell.YMicrometres * scale,
            cell.WidthMicrometres * scale,
            cell.HeightMicrometres * scale);

    private IBrush Brush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var brush)
            && brush is IBrush found
            ? found
            : Brushes.Gray;
}
