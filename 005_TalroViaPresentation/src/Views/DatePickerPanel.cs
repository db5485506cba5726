using System.Linq;
namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Time;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// One-month calendar: header/body/today template around DurationMonthView.
/// </summary>
[TemplatePart(MonthPart, typeof(DurationMonthView))]
public sealed partial class DatePickerPanel : TemplatedControl
{
    public static readonly StyledProperty<string?> TodayLabelProperty =
        AvaloniaProperty.Register<DatePickerPanel, string?>(nameof(TodayLabel));

    private const string MonthPart = "PART_Month";
    private const string TodayPart = "PART_Today";
    private const string PreviousClass = "month-previous";
    private const string NextClass = "month-next";

    private DurationMonthView? monthView;
    private Action<DateOnly>? onPick;

    // Cached until the localiser or its language changes.
    private CalendarNames? names;
    private ILocaliser? namesLocaliser;
    private LanguageTag namesLanguage;

    public DateCalendarModel Model { get; } = new();

    public DatePickerPanel()
    {
        // Day cells and the today button pick through their clicks; the keys move the cursor.
        AddHandler(DurationDayCell.ClickEvent, OnDayClick);
        AddHandler(Button.ClickEvent, OnDayClick);
        AddHandler(KeyDownEvent, OnKeyDown);
        ActualThemeVariantChanged += OnThemeVariantChanged;
    }

    public string? TodayLabel
    {
        get => GetValue(TodayLabelProperty);
        private set => SetValue(TodayLabelProperty, value);
    }

    /// <summary>
    /// Builds the panel before the layer is shown, so the first pass is
    /// already at its final size.
    /// </summary>
    public static void PrepareIn(PopoverLayer layer)
    {
        // Throws ArgumentNullException on a null layer.
        ArgumentNullException.ThrowIfNull(layer);

        // The layer returns its panel, creating it with this factory on first use.
        var panel = layer.Surface<DatePickerPanel>(() => new DatePickerPanel());

        // A panel left open is never rebuilt: its size and its settled
        // reading are only honest for the box it was opened for.
        if (layer.Owner is not null)
        {
            return;
        }

        // A neutral presentation with no selection, Monday first and no rule or pick handler; the
        // real values come when a box opens the panel.
        panel.Present(null, null, DayOfWeek.Monday, null, null, null);
        layer.Prepare(panel);
    }

    public void Present(
        DateOnly? selected,
        DateOnly? opening,
        DayOfWeek firstDay,
        IInputRule? rule,
        string? name,
        Action<DateOnly>? pick)
    {
        // Only date and expiry rules carry a format profile and a selectable range; any other rule
        // or null leaves the range open.
        var (profile, earliest, latest) = rule switch
        {
            ExpiryDateRule expiry => (expiry.Profile, expiry.Earliest, expiry.Latest),
            DateRule date => (date.Profile, date.Earliest, date.Latest),
            _ => (FormatProfile.Default, null, null)
        };

        // Without a layer parent there is no localiser: English names are used and the month and
        // today captions are empty.
        var localiser = (Parent as PopoverLayer)?.Localiser;
        Model.SetWords(
            profile,
            ValueFormatter.ShippedDefaults.TimeZone,
            CalendarWords(localiser),
            localiser?.Text(DurationPickerStringKeys.PreviousMonth) ?? string.Empty,
            localiser?.Text(DurationPickerStringKeys.NextMonth) ?? string.Empty,
            localiser?.Text(DurationPickerStringKeys.PresetToday) ?? string.Empty);
        TodayLabel = Model.TodayLabel;
        AutomationProperties.SetName(this, name);
        onPick = pick;

        // Today comes from the local clock and is also where the calendar opens when there is no
        // opening date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        Model.Present(today, selected, opening ?? today, firstDay, earliest, latest);
    }

    public void FocusInitial()
    {
        FocusCursor();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        monthView = e.NameScope.Find<DurationMonthView>(MonthPart);

        // The view was built before the template applied, under a context
        // that never inherits from inside a popover.
        if (monthView is not null)
        {
            // The data context is set directly because the month view does not inherit one inside
            // a popover.
            monthView.DataContext = Model.Month;
        }

        // A panel already showing must not wait for the theme to change
        // again before its mark appears.
        if (this.IsAttachedToVisualTree())
        {
            RefreshPalette();
        }
    }

    // Built before it is shown, so the day cells constructed above were
    // coloured against whatever theme was current at construction.
    private void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        RefreshPalette();
    }

    private void RefreshPalette()
    {
        DurationDayCell.SetPalette(this, DurationDayPalette.Resolve(this));
    }

    private CalendarNames CalendarWords(ILocaliser? localiser)
    {
        if (localiser is null)
        {
            return CalendarNames.English;
        }

        // Names are rebuilt when a different localiser is passed or its language has changed, and
        // otherwise reused.
        if (names is null
            || !ReferenceEquals(namesLocaliser, localiser)
            || !namesLanguage.Equals(localiser.Language))
        {
            names = LocalisedFormatNames.Calendar(localiser);
            namesLocaliser = localiser;
            namesLanguage = localiser.Language;
        }

        return names;
    }

    private void OnDayClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is DurationDayCell { Cell: { } cell })
        {
            Pick(cell.Date);
            e.Handled = true;
        }
        else if (e.Source is Button { Name: TodayPart } && Model.IsSelectable(Model.Today))
        {
            Pick(Model.Today);
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Decided before the modifier guard below, so Escape closes
        // whatever modifiers are held.
        if (e.Key == Key.Escape)
        {
            RaiseEvent(new RoutedEventArgs(PopoverLayer.CloseRequestedEvent) { Source = this });
            e.Handled = true;
            return;
        }

        // Arrow and paging keys with a modifier held are left for other handlers.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Only keys from a day cell or the panel itself move the cursor.
        if (e.Source is not DurationDayCell && !ReferenceEquals(e.Source, this))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Left:
                // Left and Right step one day; Up and Down step a week, 7 days.
                Model.MoveCursor(-1);
                break;
            case Key.Right:
                Model.MoveCursor(+1);
                break;
            case Key.Up:
                Model.MoveCursor(-7);
                break;
            case Key.Down:
                Model.MoveCursor(+7);
                break;
            case Key.PageUp:
                Model.MoveCursorMonths(-1);
                break;
            case Key.PageDown:
                Model.MoveCursorMonths(+1);
                break;
            // A focused cell picks through its own click.
            case Key.Enter:
            case Key.Space:
                // A focused day cell picks through its own click, so picking here would happen
                // twice.
                if (e.Source is not DurationDayCell)
                {
                    PickCursor();
                    e.Handled = true;
                }
                return;
            // Home and End pass through.
            case Key.Home:
            case Key.End:
                return;
            default:
                return;
        }

        e.Handled = true;
        // Focus follows the moved cursor only after layout has rebuilt the cells.
        PostFocusCursor();
    }

    private void PickCursor()
    {
        // Days outside the range or not selectable are ignored with no feedback.
        if (Model.IsSelectable(Model.Cursor))
        {
            Pick(Model.Cursor);
        }
    }

    private void Pick(DateOnly day)
    {
        onPick?.Invoke(day);
    }

    // Gives the keyboard to the day cell the cursor stands on, or to the panel while that cell is not built.
    private void FocusCursor()
    {
        var cell = this.GetVisualDescendants().OfType<DurationDayCell>().FirstOrDefault(day => day.Cell is { IsCursor: true });
        if (cell?.Focus() != true)
        {
            Focus();
        }
    }

    // The repeater rebuilds its cells as the cursor moves, so focus put
    // there synchronously is taken back by the next layout pass.
    private void PostFocusCursor()
    {
        Dispatcher.UIThread.Post(FocusCursor, DispatcherPriority.Loaded);
    }
}
