using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>A time-of-day chooser as a TEMPLATED control, so its three picker grids come from
/// the template rather than being named in code. One panel serves the whole
/// application: a <see cref="TimeField"/> shows it through a <see cref="PopoverLayer"/>.
/// Picking an hour moves the focus on to the minute grid; picking a minute delivers the time.</summary>
[TemplatePart(HoursPart, typeof(Grid))]
[TemplatePart(MinutesPart, typeof(Grid))]
[TemplatePart(PeriodPart, typeof(Grid))]
public sealed partial class TimePickerPanel : TemplatedControl
{
    /// <summary>The dialogue header, in the <see cref="TimeRule"/>'s own writing.</summary>
    public static readonly StyledProperty<string?> HeaderTextProperty =
        AvaloniaProperty.Register<TimePickerPanel, string?>(nameof(HeaderText));

    /// <summary>The caption over the hour grid.</summary>
    public static readonly StyledProperty<string?> HourLabelProperty =
        AvaloniaProperty.Register<TimePickerPanel, string?>(nameof(HourLabel));

    /// <summary>The caption over the minute grid.</summary>
    public static readonly StyledProperty<string?> MinuteLabelProperty =
        AvaloniaProperty.Register<TimePickerPanel, string?>(nameof(MinuteLabel));

    /// <summary>The footer's now button, in its own writing.</summary>
    public static readonly StyledProperty<string?> NowLabelProperty =
        AvaloniaProperty.Register<TimePickerPanel, string?>(nameof(NowLabel));

    /// <summary>The footer's done button, in its own writing.</summary>
    public static readonly StyledProperty<string?> DoneLabelProperty =
        AvaloniaProperty.Register<TimePickerPanel, string?>(nameof(DoneLabel));

    /// <summary>
    /// These names must match the template's x:Name values; a part left out of the template leaves
    /// its grid field null, and that grid simply gets no cells.
    /// </summary>
    private const string HoursPart = "PART_Hours";
    private const string MinutesPart = "PART_Minutes";
    private const string PeriodPart = "PART_Period";
    private const string NowPart = "PART_Now";
    private const string DonePart = "PART_Done";

    /// <summary>The six cells laid wide, so that every row is full.</summary>
    private const int Columns = 6;

    /// <summary>The step between two minute cells.</summary>
    private const int MinuteStep = 5;

    /// <summary>
    /// Refresh writes hourCells by position up to 24, so this array holds a cell for every hour of
    /// the 24-hour clock; the twelve-hour clock writes only the first twelve.
    /// </summary>
    private readonly TimePickerCell[] hourCells;
    private readonly TimePickerCell[] minuteCells;  // twelve fives, and no more
    private readonly TimePickerCell[] periodCells;  // AM then PM

    private Grid? hoursGrid;
    private Grid? minutesGrid;
    private Grid? periodGrid;

    /// <summary>
    /// Null until Present is given a rule; then the header falls back to an invariant "hh:mm tt"
    /// writing.
    /// </summary>
    private TimeRule? rule;
    /// <summary>
    /// Called only from a minute pick, never from an hour or period pick.
    /// </summary>
    private Action<TimeOnly>? onPick;

    /// <summary>The clock the panel uses, settled each time it is presented.</summary>
    private bool twelve;

    /// <summary>The clock the grids currently hold: their cells mean different hours, and
    /// whether there are three rows or two.</summary>
    private bool? laidOutTwelve;

    /// <summary>
    /// Set by the first Present, so a template applied later still lays out and writes the cells.
    /// </summary>
    private bool presented;
    /// <summary>
    /// Always 0 to 23, whichever clock is shown; the twelve-hour grid maps onto it through the
    /// period cells.
    /// </summary>
    private int hour24;
    private int minute;

    // Lifted out of resources for code-behind, and refreshed with the writing they name.
    private ILocaliser? wordsLocaliser;
    private LanguageTag? wordsLanguage;
    private string? amText, pmText, hourNameFormat, minuteNameFormat, defaultName;

    /// <summary>The dialogue header; the host's writing of what is being chosen.</summary>
    public string? HeaderText { get => GetValue(HeaderTextProperty); private set => SetValue(HeaderTextProperty, value); }

    /// <summary>The caption over the hour grid.</summary>
    public string? HourLabel { get => GetValue(HourLabelProperty); private set => SetValue(HourLabelProperty, value); }

    /// <summary>The caption over the minute grid.</summary>
    public string? MinuteLabel { get => GetValue(MinuteLabelProperty); private set => SetValue(MinuteLabelProperty, value); }

    /// <summary>The footer's now button, in its own writing.</summary>
    public string? NowLabel { get => GetValue(NowLabelProperty); private set => SetValue(NowLabelProperty, value); }

    /// <summary>The footer's done button, in its own writing.</summary>
    public string? DoneLabel { get => GetValue(DoneLabelProperty); private set => SetValue(DoneLabelProperty, value); }

    /// <summary>The chosen hour, on the 24-hour clock. Tests read what a pick did here.</summary>
    public int Hour => this.hour24;

    /// <summary>The chosen minute, on the five's step.</summary>
    public int Minute => this.minute;

    /// <summary>The hour cells, in order. Filled once the template has applied.</summary>
    public IReadOnlyList<TimePickerCell> HourCells => this.hourCells;

    /// <summary>The minute cells, in order.</summary>
    public IReadOnlyList<TimePickerCell> MinuteCells => this.minuteCells;

    /// <summary>The two period cells, AM and PM.</summary>
    public IReadOnlyList<TimePickerCell> PeriodCells => this.periodCells;

    /// <summary>Prepares the panel on a popover layer, which the <see cref="TimeField"/>
    /// shows beside its box.</summary>
    public static void PrepareIn(PopoverLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        // The layer keeps one panel, and the factory only makes it; being static, the lambda
        // captures nothing.
        TimePickerPanel panel = layer.Surface(static () => new TimePickerPanel());
        // Only an unowned layer gets a placeholder presentation at 9:30 with no rule, so it shows
        // the twelve-hour clock and delivers nothing.
        if (layer.Owner is null)
        {
            // No pick callback, so a cell clicked in this state changes the grids but delivers no
            // time.
            panel.Present(new TimeOnly(9, 30), null, null, null);
            layer.Prepare(panel);
        }
    }

    /// <summary>Presents the panel on a clock and rule, with the chosen time set; a pick is
    /// delivered the moment a minute is chosen.</summary>
    public void Present(TimeOnly? current, TimeRule? timeRule, string? name, Action<TimeOnly>? pick)
    {
        this.rule = timeRule;
        // With no rule the twelve-hour clock is assumed.
        this.twelve = timeRule?.TwelveHourClock ?? true;
        this.onPick = pick;

        TimeOnly shown = current ?? Now();
        this.hour24 = shown.Hour;
        // Only "now" is rounded down to the five's step: 14:37 becomes 14:35. A supplied time
        // keeps its minute, so 14:37 leaves no minute cell chosen.
        this.minute = current is null ? shown.Minute / MinuteStep * MinuteStep : shown.Minute;

        // The localiser comes from the parent layer; without one only the AM and PM words are set,
        // and the other labels stay as they were.
        RefreshWords((this.Parent as PopoverLayer)?.Localiser);
        // Falls back to the localised default name, which stays null until a localiser has been
        // seen.
        AutomationProperties.SetName(this, name ?? this.defaultName);

        this.presented = true;
        if (this.hoursGrid is null)
        {
            // the grids belong to the template; build it now rather than assuming one has
            this.ApplyTemplate();
        }

        // The layout must match the clock before Refresh writes the cells, since the two clocks
        // give the hour cells different meanings.
        this.EnsureLayout();
        this.Refresh();
    }

    /// <inheritdoc />
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Any part may be missing; Fill skips a null grid.
        this.hoursGrid = e.NameScope.Find<Grid>(HoursPart);
        this.minutesGrid = e.NameScope.Find<Grid>(MinutesPart);
        this.periodGrid = e.NameScope.Find<Grid>(PeriodPart);
        // Cleared so the next EnsureLayout lays the new grids out again whatever the clock.
        this.laidOutTwelve = null;

        // the cells belong here, laid out in the template's grids
        Fill(this.hoursGrid, this.hourCells, Columns);
        Fill(this.minutesGrid, this.minuteCells, Columns);
        // Two columns, so AM and PM sit side by side on one row.
        Fill(this.periodGrid, this.periodCells, 2);

        // a template can arrive after the panel is on a tree; the palette waited for it
        if (this.IsAttachedToVisualTree())
        {
            this.RefreshPalette();
        }

        // Present may run before the template exists; this catches up on what it skipped.
        if (this.presented)
        {
            this.EnsureLayout();
            this.Refresh();
        }
    }

    private static TimeOnly Now() => TimeOnly.FromDateTime(DateTime.Now);

    private static void Fill(Grid? grid, TimePickerCell[] cells, int columns)
    {
        if (grid is null)
        {
            return;
        }

        // Clearing first keeps a re-applied template from doubling the cells; the new cells
        // replace the array entries, and handlers then find only the new ones.
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        for (int column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        for (int position = 0; position < cells.Length; position++)
        {
            TimePickerCell cell = new();
            cells[position] = cell;
            // Row-major placement: with six columns, position 13 goes to row 2, column 1.
            Grid.SetColumn(cell, position % columns);
            Grid.SetRow(cell, position / columns);
            grid.Children.Add(cell);
        }
    }

    private void OnThemeVariantChanged(object sender, EventArgs e) => this.RefreshPalette();

    private void RefreshPalette()
    {
        // the cells live in the template, so their palette waits for one
        DurationDayCell.SetPalette(this, DurationDayPalette.Resolve(this));
    }

    private void RefreshWords(ILocaliser? localiser)
    {
        if (localiser is null)
        {
            // a rare path, so plain English here rather than two more keys
            this.amText = "AM";
            this.pmText = "PM";
            return;
        }

        // The same localiser in the same language keeps the words already read.
        if (ReferenceEquals(this.wordsLocaliser, localiser) && this.wordsLanguage?.Equals(localiser.Language) == true)
        {
            return;
        }

        this.wordsLocaliser = localiser;
        this.wordsLanguage = localiser.Language;
        this.amText = localiser.Text(TimePickerStringKeys.Am);
        this.pmText = localiser.Text(TimePickerStringKeys.Pm);
        this.HourLabel = localiser.Text(TimePickerStringKeys.Hour);
        this.MinuteLabel = localiser.Text(TimePickerStringKeys.Minute);
        this.NowLabel = localiser.Text(TimePickerStringKeys.Now);
        this.DoneLabel = localiser.Text(TimePickerStringKeys.Done);
        this.defaultName = localiser.Text(TimePickerStringKeys.Name);
        // The placeholder is replaced with "{0}", so the result is a composite format for
        // string.Format.
        this.hourNameFormat = localiser.Text(TimePickerStringKeys.HourName, new Dictionary<string, string>(StringComparer.Ordinal) { ["hour"] = "{0}" });
        this.minuteNameFormat = localiser.Text(TimePickerStringKeys.MinuteName, new Dictionary<string, string>(StringComparer.Ordinal) { ["minute"] = "{0}" });
        // New words can change the cells, so the layout is done again.
        this.laidOutTwelve = null;
    }

    private void Refresh()
    {
        // Fill fills the whole array at once, so the first hour cell stands for all of them.
        if (this.hourCells[0] is null)
        {
            return; // the template has not filled the grids yet
        }

        // both clocks' cells exist in the one grid; only the current clock's are written
        int count = this.twelve ? 12 : 24;
        for (int position = 0; position < count; position++)
        {
            // On the twelve-hour clock position 0 reads 12, giving 12, 1 … 11.
            string text = this.twelve
                ? (position == 0 ? 12 : position).ToString(CultureInfo.InvariantCulture)
                : position.ToString("00", CultureInfo.InvariantCulture);
            // On the twelve-hour clock 15:00 chooses position 3, and both 0:00 and 12:00 choose
            // position 0.
            bool chosen = this.twelve ? this.hour24 % 12 == position : this.hour24 == position;
            this.hourCells[position].Set(text, chosen);
        }

        for (int position = 0; position < this.minuteCells.Length; position++)
        {
            this.minuteCells[position].Set((position * MinuteStep).ToString("00", CultureInfo.InvariantCulture), this.minute == position * MinuteStep);
        }

        this.periodCells[0].Set(this.amText, this.hour24 < 12);
        this.periodCells[1].Set(this.pmText, this.hour24 >= 12);

        TimeOnly shown = new(this.hour24, this.minute);
        // Without a rule, 9:30 reads "09:30 AM".
        this.HeaderText = this.rule?.Format(shown) ?? shown.ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    // One click handler for all three grids; the cell's position says which grid was pressed.
    private void OnCellClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not TimePickerCell cell)
        {
            return;
        }

        e.Handled = true;

        // A cell sits in only one array, so at most one of these is non-negative.
        int hourSlot = Array.IndexOf(this.hourCells, cell);
        int minuteSlot = Array.IndexOf(this.minuteCells, cell);
        int periodSlot = Array.IndexOf(this.periodCells, cell);

        if (hourSlot >= 0)
        {
            // The period is kept: at 14:00 a click on 3 gives 15:00, and in the PM a click on
            // position 0 (shown as 12) gives 12:00.
            this.hour24 = this.twelve ? (hourSlot + (this.hour24 >= 12 ? 12 : 0)) % 24 : hourSlot;
            this.Refresh();

            // the focus moves once laid out, since the minute grid is not laid out until then
            Dispatcher.UIThread.Post(this.FocusMinutes, DispatcherPriority.Loaded);
            return;
        }

        if (minuteSlot >= 0)
        {
            this.minute = minuteSlot * MinuteStep;
            this.Refresh();
            // Only a minute pick delivers; the hour set by an earlier hour or period pick goes
            // with it.
            this.Take(new TimeOnly(this.hour24, this.minute)); // the chosen time, now whole
            return;
        }

        if (periodSlot >= 0)
        {
            // Keeps the hour within the period: 15:00 with AM clicked becomes 3:00, and PM twice
            // stays 15:00.
            this.hour24 = this.hour24 % 12 + (periodSlot == 1 ? 12 : 0);
            this.Refresh();
        }
    }

    private void Take(TimeOnly time) => this.onPick?.Invoke(time);

    public TimePickerPanel()
    {
        this.hourCells = new TimePickerCell[24];
        this.minuteCells = new TimePickerCell[60 / MinuteStep];
        this.periodCells = new TimePickerCell[2];
        this.Focusable = true;
        this.AddHandler(TimePickerCell.ClickEvent, this.OnCellClick);
        this.ActualThemeVariantChanged += this.OnThemeVariantChanged;
        this.Template = new Avalonia.Controls.Templates.FuncControlTemplate<TimePickerPanel>(BuildParts);
    }

    /// <summary>Gives the keyboard to the chosen hour, or the first hour when none is chosen.</summary>
    public void FocusInitial() => FocusChosen(this.hourCells);

    /// <summary>Gives the keyboard to the chosen minute, or the first minute when none is chosen.</summary>
    public void FocusMinutes() => FocusChosen(this.minuteCells);

    private void FocusChosen(TimePickerCell[] cells)
    {
        var target = cells.FirstOrDefault(cell => cell is { IsChosen: true, IsEffectivelyVisible: true })
                     ?? cells.FirstOrDefault(cell => cell is { IsEffectivelyVisible: true });
        if (target?.Focus() != true)
        {
            this.Focus();
        }
    }

    /// <summary>
    /// Lays the grids out for the current clock: twelve hours and the AM/PM pair, or twenty-four hours and no pair;
    /// nothing changes while the clock is the one already laid out.
    /// </summary>
    private void EnsureLayout()
    {
        if (this.laidOutTwelve == this.twelve)
        {
            return;
        }

        this.laidOutTwelve = this.twelve;
        int hours = this.twelve ? 12 : 24;
        SetRows(this.hoursGrid, (hours + Columns - 1) / Columns);
        for (int position = 0; position < this.hourCells.Length; position++)
        {
            if (this.hourCells[position] is { } cell)
            {
                cell.IsVisible = position < hours;
            }
        }

        SetRows(this.minutesGrid, (this.minuteCells.Length + Columns - 1) / Columns);
        SetRows(this.periodGrid, 1);
        if (this.periodGrid is not null)
        {
            this.periodGrid.IsVisible = this.twelve;
        }
    }

    private static void SetRows(Grid? grid, int rows)
    {
        if (grid is null)
        {
            return;
        }

        grid.RowDefinitions.Clear();
        for (int row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
    }

    // The header reading, then the hours, the minutes and the AM/PM pair under their labels.
    private static Control BuildParts(TimePickerPanel owner, INameScope scope)
    {
        TextBlock Label(AvaloniaProperty property)
        {
            var label = new TextBlock();
            label.Classes.Add("hint");
            label.Bind(TextBlock.TextProperty, new Avalonia.Data.TemplateBinding(property));
            return label;
        }

        var header = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold };
        header.Bind(TextBlock.TextProperty, new Avalonia.Data.TemplateBinding(HeaderTextProperty));
        var hours = new Grid { Name = HoursPart };
        var minutes = new Grid { Name = MinutesPart };
        var period = new Grid { Name = PeriodPart };
        scope.Register(HoursPart, hours);
        scope.Register(MinutesPart, minutes);
        scope.Register(PeriodPart, period);
        // The cells ask for no width of their own, so the panel gives the six columns room to read; a card of its
        // own, as the date picker's is, so the pads never draw over the form beneath.
        var card = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel
            {
                Spacing = 6,
                MinWidth = 264,
                Children = { header, Label(HourLabelProperty), hours, Label(MinuteLabelProperty), minutes, period },
            },
        };
        card.Classes.Add("card");
        card.Classes.Add("popover");
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceCardBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderSubtleBrush"));
        return card;
    }

    /// <summary>The grid a cell belongs to, its cells and column count.</summary>
    private (TimePickerCell[] Cells, int Count, int Columns) GroupOf(TimePickerCell cell)
    {
        if (Array.IndexOf(this.hourCells, cell) >= 0)
        {
            // The count follows the clock, so on the twelve-hour clock the unused hour cells fall
            // outside it.
            return (this.hourCells, this.twelve ? 12 : 24, Columns);
        }

        if (Array.IndexOf(this.minuteCells, cell) >= 0)
        {
            return (this.minuteCells, this.minuteCells.Length, Columns);
        }

        // The period group counts as one column, so its two cells step one at a time; a cell in no
        // group gives a count of zero.
        return Array.IndexOf(this.periodCells, cell) >= 0
            ? (this.periodCells, this.periodCells.Length, 1)
            : (this.hourCells, 0, 0);
    }
}
