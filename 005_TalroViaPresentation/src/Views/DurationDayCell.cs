/*
 * Builds a six-week month grid of hand-drawn day cells and the palette they paint with.
 * DurationMonthView builds its own template (title, weekday row, seven-by-six grid). When the
 * template is applied it creates 42 DurationDayCell controls. It gives each the DayCell at the
 * same index of the DurationMonth in its DataContext, and reassigns them whenever the DataContext
 * changes. Each DurationDayCell listens to its DayCell's Changed event and keeps focus, cursor and
 * automation name in step with it. It paints band, disc, ring and number from a DurationDayPalette
 * inherited down the tree. DurationDayPalette.Resolve reads theme resources into that palette,
 * using fallbacks and clearing IsComplete when a lookup fails.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[TemplatePart(DaysPart, typeof(Panel))]
public sealed class DurationMonthView : TemplatedControl
{
    private const string DaysPart = "PART_Days";
    /// <summary>
    /// Mirrors, in order, the cells added to PART_Days, so index i here is both grid slot i and
    /// month.Cells[i] in Rebind.
    /// </summary>
    private readonly List<DurationDayCell> cells = new(42);

    public DurationMonthView()
    {
        // The month's title, the weekday names, then six weeks of seven days in PART_Days.
        Template = new Avalonia.Controls.Templates.FuncControlTemplate<DurationMonthView>((owner, scope) =>
        {
            var title = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Title"));
            var weekdays = new ItemsControl
            {
                ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new UniformGrid { Columns = 7 }),
                ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((_, _) =>
                {
                    var day = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                    day.Classes.Add("hint");
                    day.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding());
                    return day;
                }),
            };
            weekdays.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding("Weekdays"));
            // Seven columns by six rows gives the 42 slots that OnApplyTemplate fills.
            var days = new UniformGrid { Name = DaysPart, Columns = 7, Rows = 6 };
            // Registering the panel under its part name is what lets OnApplyTemplate find it
            // through e.NameScope.
            scope.Register(DaysPart, days);
            return new StackPanel { Spacing = 6, Children = { title, weekdays, days } };
        });
        // Before the template is applied the cell list is empty, so this Rebind does nothing then;
        // OnApplyTemplate calls Rebind again once cells exist.
        DataContextChanged += (_, _) => Rebind();
    }

    /// <summary>
    /// Styles keyed on DurationMonthView are the ones that apply to this control.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(DurationMonthView);

    public IReadOnlyList<DurationDayCell> Cells => cells;

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Clearing Cell unsubscribes each old cell from its DayCell's Changed event before the old
        // cells are dropped.
        foreach (var cell in cells)
            cell.Cell = null;
        cells.Clear();
        var days = e.NameScope.Find<Panel>(DaysPart);
        // Without PART_Days the cell list stays empty and Rebind has nothing to assign.
        if (days is null) return;
        for (var index = 0; index < 42; index++)
        {
            var cell = new DurationDayCell();
            cells.Add(cell);
            days.Children.Add(cell);
        }

        Rebind();
    }

    private void Rebind()
    {
        // Anything other than a DurationMonth in DataContext, including null, leaves every cell
        // empty. A month with 35 cells fills slots 0 to 34 and blanks the last seven.
        var month = DataContext as DurationMonth;
        for (var index = 0; index < cells.Count; index++)
            cells[index].Cell = month is not null && index < month.Cells.Count
                ? month.Cells[index]
                : null;
    }
}

public sealed partial class DurationDayCell : Control
{
    /// <summary>
    /// The disc and the cell share the 34 px height. BandInset puts a rounded band end 19 px from
    /// the centre, 2 px outside the disc's 17 px radius.
    /// </summary>
    private const double DiscSize = 34d;
    private const double BandInset = 19d;
    private const double BorderThickness = 2d;
    private const double CellHeight = 34d;

    /// <summary>
    /// Inherited, so setting it once on an ancestor reaches all cells below it; Render draws
    /// nothing while it is null.
    /// </summary>
    public static readonly AttachedProperty<DurationDayPalette?> PaletteProperty =
        AvaloniaProperty.RegisterAttached<DurationDayCell, Avalonia.Controls.Control, DurationDayPalette?>(
            "Palette",
            inherits: true);

    /// <summary>
    /// Bubbling lets one handler on a parent receive clicks from every cell.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<DurationDayCell, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

    private DayCell? cell;
    private bool hovered;
    /// <summary>
    /// Set by a Space press on this cell, consumed by the matching Space release, and cleared when
    /// the pointer leaves.
    /// </summary>
    private bool pressed;
    /// <summary>
    /// Cached text layout. The five fields after it record the text, brush, weight, size and family
    /// it was built with, and DrawLabel rebuilds it only when one of them differs.
    /// </summary>
    private FormattedText? label;
    private string? labelText;
    private IBrush? labelBrush;
    private FontWeight labelWeight;
    private double labelSize;
    private FontFamily? labelFamily;

    public event EventHandler<RoutedEventArgs>? Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public DayCell? Cell
    {
        get => cell;
        set
        {
            // Reassigning the same day returns early, so the Changed handler is never attached
            // twice.
            if (ReferenceEquals(cell, value)) return;
            if (cell is not null) cell.Changed -= OnCellChanged;
            cell = value;
            // DataContext follows the day, so bindings on the cell see the same DayCell that
            // Render draws.
            DataContext = value;
            if (cell is not null) cell.Changed += OnCellChanged;
            Sync();
        }
    }

    /// <summary>
    /// Centres a 34 by 34 square and rounds its position to whole pixels. For bounds 50 by 34: X =
    /// round(8) = 8, Y = 0.
    /// </summary>
    public Rect DiscBounds => new(
        Math.Round((Bounds.Width - DiscSize) / 2d),
        Math.Round((Bounds.Height - DiscSize) / 2d),
        DiscSize,
        DiscSize);

    public static DurationDayPalette? GetPalette(Avalonia.Controls.Control element) =>
        element.GetValue(PaletteProperty);

    public static void SetPalette(Avalonia.Controls.Control element, DurationDayPalette? value) =>
        element.SetValue(PaletteProperty, value);

    public void Choose()
    {
        // Keyboard, pointer and the automation Invoke all come through here, so a day that is not
        // selectable never raises Click.
        if (cell is { IsSelectable: true })
            RaiseEvent(new RoutedEventArgs(ClickEvent) { Source = this });
    }

    /// <summary>
    /// Asks only for its fixed height; the width comes from the UniformGrid's column.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0d, CellHeight);

    protected override AutomationPeer OnCreateAutomationPeer() => new DurationDayCellPeer(this);

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // A Space release chooses only if the press also came to this cell. A release after focus
        // arrived mid-press does nothing.
        if (e.Key == Key.Space && pressed)
        {
            pressed = false;
            Choose();
            e.Handled = true;
        }
    }

    private void OnCellChanged(object? sender, EventArgs e) => Sync();

    // Brings the cell's focusability, name and drawing up to date with its day.
    private void Sync()
    {
        // Days that are not selectable can't take focus and fall back to the default cursor.
        Focusable = cell is { IsSelectable: true };
        Cursor = cell is { IsSelectable: true } ? new Cursor(StandardCursorType.Hand) : null;
        AutomationProperties.SetName(this, cell?.AutomationName);
        Redraw();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space is remembered on press and chooses on release (see OnKeyUp); Enter chooses at once.
        if (e.Key == Key.Space)
        {
            pressed = true;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            Choose();
            e.Handled = true;
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        hovered = true;
        Redraw();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hovered = false;
        pressed = false;
        Redraw();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // hovered is cleared on exit, so a press dragged off the cell and released elsewhere does
        // not choose.
        if (e.InitialPressMouseButton == MouseButton.Left && hovered)
        {
            Choose();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Draws the day: the range band behind in-range days (rounded where the range starts or ends), a filled disc on
    /// the range's ends, a hover disc, a ring on today, then the number.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // No day or no palette: nothing is drawn.
        if (cell is not { } day || GetPalette(this) is not { } palette)
            return;

        var disc = DiscBounds;
        bool disabled = !day.IsSelectable;
        bool ends = day.IsStart || day.IsEnd;
        if (day.IsInRange)
        {
            // The band corner radius comes from which sides are rounded: both, left only or right
            // only. A band with neither rounded side uses the default zero radius.
            var radius = day.IsBandRoundedLeft && day.IsBandRoundedRight ? palette.BandBoth
                : day.IsBandRoundedLeft ? palette.BandLeft
                : day.IsBandRoundedRight ? palette.BandRight
                : default;
            // For width 50, a rounded left end starts at 25 − 19 = 6 and a rounded right end stops
            // at 44. An unrounded side runs to the cell edge so neighbouring bands join. Max and
            // Min keep the band inside cells narrower than 38 px.
            double left = day.IsBandRoundedLeft ? Math.Max(0, Bounds.Width / 2d - BandInset) : 0;
            double right = day.IsBandRoundedRight ? Math.Min(Bounds.Width, Bounds.Width / 2d + BandInset) : Bounds.Width;
            // The band takes the disc's vertical span, so it sits level with the discs.
            context.DrawRectangle(palette.Band, null, new RoundedRect(new Rect(left, disc.Y, right - left, disc.Height), radius));
        }

        // Range ends get the filled primary disc. The hover disc shows only on selectable days
        // that are not ends.
        if (ends)
            context.DrawRectangle(palette.Primary, null, new RoundedRect(disc, palette.DiscRadius));
        else if (hovered && !disabled)
            context.DrawRectangle(palette.Hover, null, new RoundedRect(disc, palette.DiscRadius));

        // The today ring is skipped on ends, whose disc is already primary. Deflating by half the
        // pen width keeps the 2 px stroke inside the disc.
        if (day.IsToday && !ends)
            context.DrawRectangle(null, new Pen(palette.Primary, BorderThickness),
                new RoundedRect(disc.Deflate(BorderThickness / 2d), palette.DiscRadius));

        DrawLabel(context, day, palette, disc, disabled, ends);
    }

    private void Redraw() => InvalidateVisual();

    private void DrawLabel(
        DrawingContext context,
        DayCell day,
        DurationDayPalette palette,
        Rect disc,
        bool disabled,
        bool ends)
    {
        // A day with empty text draws no number.
        if (day.Text.Length == 0) return;
        // Disabled takes precedence over end, and end over in-range, for both brush and weight.
        var brush = disabled
            ? palette.Disabled
            : ends ? palette.OnPrimary : day.IsInRange ? palette.BrandText : palette.Text;
        var weight = disabled
            ? FontWeight.Normal
            : ends ? FontWeight.Bold : day.IsInRange ? FontWeight.SemiBold : FontWeight.Normal;
        // The family is inherited through TextElement and compared by reference in the cache check
        // below.
        var family = TextElement.GetFontFamily(this);
        if (label is null || labelText != day.Text || labelBrush != brush || labelWeight != weight
            || labelSize != palette.FontSize || !ReferenceEquals(labelFamily, family))
        {
            label = new FormattedText(
                day.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(family, weight: weight),
                palette.FontSize,
                brush);
            labelText = day.Text;
            labelBrush = brush;
            labelWeight = weight;
            labelSize = palette.FontSize;
            labelFamily = family;
        }

        // track is 30, the disc's inside width within the ring. A label 15.2 wide is ceiled to 16,
        // and round((30 − 16) / 2) = 7 puts it at disc.X + 2 + 7.
        const double track = DiscSize - 2d * BorderThickness;
        context.DrawText(label, new Point(
            disc.X + BorderThickness + Math.Round((track - Math.Ceiling(label.Width)) / 2d),
            disc.Y + BorderThickness + Math.Round((track - Math.Ceiling(label.Height)) / 2d)));
    }

    private sealed partial class DurationDayCellPeer : ControlAutomationPeer, IInvokeProvider
    {
        private DurationDayCell owner;

        public DurationDayCellPeer(DurationDayCell owner)
            : base(owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Exposed as a button whose Invoke goes through Choose, so it has no effect on days that
        /// are not selectable.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Button;

        /// <summary>
        /// An empty or missing day name falls back to the base name.
        /// </summary>
        protected override string GetNameCore() => owner.cell?.AutomationName is { Length: > 0 } name
            ? name
            : base.GetNameCore();

        protected override string GetClassNameCore() => nameof(DurationDayCell);

        void IInvokeProvider.Invoke() => owner.Choose();
    }
}

/// <summary>
/// Theme values one cell needs to paint. IsComplete is false when Resolve had to use any fallback.
/// </summary>
public sealed record DurationDayPalette(
    IBrush Band,
    IBrush Primary,
    IBrush OnPrimary,
    IBrush BrandText,
    IBrush Text,
    IBrush Disabled,
    IBrush Hover,
    IBrush Card,
    double FontSize,
    CornerRadius DiscRadius,
    CornerRadius BandLeft,
    CornerRadius BandRight,
    CornerRadius BandBoth,
    bool IsComplete)
{
    public static DurationDayPalette Resolve(Avalonia.Controls.Control scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var complete = true;
        // Missing brushes become transparent; font size falls back to 14 and radii to zero.
        IBrush Brush(string key) => Find<IBrush>(key, Brushes.Transparent);
        T Find<T>(string key, T fallback)
        {
            // The lookup uses the scope's current theme variant, so the result reflects the
            // variant active when Resolve is called.
            if (scope.TryFindResource(key, scope.ActualThemeVariant, out var value) && value is T typed)
                return typed;
            // complete is captured by this local function, so a single miss marks the whole
            // palette incomplete.
            complete = false;
            return fallback;
        }

        // Only the top-left corner of this radius is used, applied to all four corners of
        // DiscRadius.
        var radius = Find<CornerRadius>("BrarivanRadiusControl", default);
        return new DurationDayPalette(
            Brush("BrandSubtleBrush"), Brush("BrandPrimaryBrush"), Brush("BrandOnPrimaryBrush"),
            Brush("BrarivanBrandTextBrush"), Brush("BrarivanText1Brush"), Brush("BrarivanTextDisabledBrush"),
            Brush("BrarivanSurface3Brush"), Brush("SurfaceCardBrush"), Find<double>("BrarivanFontBody", 14d),
            new CornerRadius(radius.TopLeft), Find<CornerRadius>("DurationBandRadiusLeft", default),
            Find<CornerRadius>("DurationBandRadiusRight", default),
            Find<CornerRadius>("DurationBandRadiusBoth", default), complete);
    }
}
