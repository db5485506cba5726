/*
 * Drives a month-grid date picker. SetWords supplies formatters and labels, Present supplies
 * today, the selection, bounds and week start, and the navigation methods move a cursor that is
 * always clamped into the bounds. Present always re-renders, and a cursor move re-renders only
 * when it lands on a new date. Render writes the header and all 42 DayCell slots of one
 * DurationMonth in place, and it does nothing until SetWords has built the formatters, so SetWords
 * must run before Present for the grid to fill. DayCell raises PropertyChanged for each changed
 * property, one StateName notice when its flag set changes, and one Changed event per update that
 * altered anything.
 */
using System.ComponentModel;
using TalroVia.Core.Formatting;
using TalroVia.Core.Time;

namespace TalroVia.Presentation.ViewModels;

public sealed class DateCalendarModel
{
    /// <summary>
    /// The same month object and its cells are reused by every render; cells are overwritten in
    /// place rather than replaced.
    /// </summary>
    private readonly DurationMonth month = new(true, true);
    /// <summary>
    /// Indexed by day of month: slot 0 is never filled and slots 1 to 31 hold preformatted day
    /// numbers, so Render does no number formatting per cell.
    /// </summary>
    private readonly string[] dayTexts = new string[DayTextSlots];
    private FormatProfile profile;
    private BusinessTimeZone zone;
    private CalendarNames names;
    private ValueFormatter titleFormatter;
    private ValueFormatter fullDateFormatter;
    private string previousLabel = string.Empty;
    private string nextLabel = string.Empty;
    private string todayLabel = string.Empty;
    /// <summary>
    /// Cached headings, with the first day and names instance they were built for, so Weekdays
    /// rebuilds them only when either changes.
    /// </summary>
    private string[] weekdayHeadings;
    private DayOfWeek headingsFirstDay;
    private CalendarNames headingsNames;
    private DateOnly today;
    private DateOnly cursor;
    private DateOnly? selected;
    private DateOnly? earliest;
    private DateOnly? latest;
    private DayOfWeek firstDay = DayOfWeek.Monday;
    private const string MonthYear = "MMMM yyyy";
    private const string WeekdayDayMonthYear = "dddd d MMMM yyyy";
    /// <summary>
    /// 32 lets day numbers 1 to 31 index dayTexts directly.
    /// </summary>
    private const int DayTextSlots = 32;

    public DurationMonth Month => month;
    public DateOnly Cursor => cursor;
    public DateOnly? Selected => selected;
    public DateOnly Today => today;
    public DateOnly? Earliest => earliest;
    public DateOnly? Latest => latest;
    public DayOfWeek FirstDay => firstDay;
    public string TodayLabel => todayLabel;
    public bool CanPrevious => month.CanPrevious;
    public bool CanNext => month.CanNext;

    public void SetWords(FormatProfile newProfile, BusinessTimeZone newZone, CalendarNames newNames, string newPreviousLabel,
        string newNextLabel, string newTodayLabel)
    {
        ArgumentNullException.ThrowIfNull(newProfile);
        ArgumentNullException.ThrowIfNull(newZone);
        ArgumentNullException.ThrowIfNull(newNames);
        previousLabel = newPreviousLabel;
        nextLabel = newNextLabel;
        todayLabel = newTodayLabel;
        // Labels are stored on every call, but formatters and day texts are rebuilt only when the
        // profile differs by equality or the zone or names differ by reference. Nothing is
        // rendered here, so new labels and texts reach the grid on the next Present or cursor
        // move.
        if ((ReferenceEquals(profile, newProfile) || newProfile.Equals(profile)) && ReferenceEquals(names, newNames) &&
            ReferenceEquals(zone, newZone))
        {
            return;
        }

        profile = newProfile;
        zone = newZone;
        names = newNames;
        ValueFormatter compact = new(newProfile, newZone, newNames);
        // The with expression copies the profile with only DatePattern replaced, keeping every
        // other formatting setting.
        titleFormatter = new ValueFormatter(newProfile with { DatePattern = MonthYear }, newZone, newNames);
        fullDateFormatter = new ValueFormatter(newProfile with { DatePattern = WeekdayDayMonthYear }, newZone, newNames);
        for (int day = 1; day < DayTextSlots; day++)
        {
            dayTexts[day] = compact.Count(day);
        }
    }

    public void Present(DateOnly newToday, DateOnly? newSelected, DateOnly opening, DayOfWeek newFirstDay,
        DateOnly? newEarliest, DateOnly? newLatest)
    {
        today = newToday;
        selected = newSelected;
        firstDay = newFirstDay;
        earliest = newEarliest;
        latest = newLatest;
        // The opening date is clamped into the new bounds before the first render.
        cursor = Clamp(opening);
        Render();
    }

    public bool IsSelectable(DateOnly day)
    {
        // A missing bound counts as open, and both bounds are inclusive.
        return (earliest is not { } first || day >= first) && (latest is not { } last || day <= last);
    }

    public void MoveCursor(int days)
    {
        MoveTo(AddDays(cursor, days));
    }

    public void MoveCursorMonths(int months)
    {
        MoveTo(AddMonths(cursor, months));
    }

    public void PreviousMonth()
    {
        if (month.CanPrevious)
        {
            MoveCursorMonths(-1);
        }
    }

    public void NextMonth()
    {
        if (month.CanNext)
        {
            MoveCursorMonths(1);
        }
    }

    public void ShowToday()
    {
        MoveTo(today);
    }

    private static DateOnly MonthStart(DateOnly day)
    {
        return new DateOnly(day.Year, day.Month, 1);
    }

    private static DateOnly AddDays(DateOnly day, int days)
    {
        // Widened to long so a huge day count cannot overflow; targets beyond the DateOnly range
        // saturate to MinValue or MaxValue instead of throwing.
        long target = (long)day.DayNumber + days;
        if (target <= DateOnly.MinValue.DayNumber)
        {
            return DateOnly.MinValue;
        }

        return target >= DateOnly.MaxValue.DayNumber ? DateOnly.MaxValue : DateOnly.FromDayNumber((int)target);
    }

    private static DateOnly AddMonths(DateOnly day, int months)
    {
        // Months counted from year 0: 2024-01-31 plus 1 gives 2024 * 12 + 0 + 1.
        long total = (long)day.Year * 12 + (day.Month - 1) + months;
        // DivRem splits that back into year 2024 and zero-based month 1, which is February.
        long year = Math.DivRem(total, 12L, out long zeroBasedMonth);
        // A negative total gives a year of 0 or less, so it saturates to MinValue.
        if (year < DateOnly.MinValue.Year)
        {
            return DateOnly.MinValue;
        }

        if (year > DateOnly.MaxValue.Year)
        {
            return DateOnly.MaxValue;
        }

        int monthNumber = (int)zeroBasedMonth + 1;
        // The day is cut to the target month's length: 2024-01-31 plus one month becomes
        // 2024-02-29.
        return new DateOnly((int)year, monthNumber, Math.Min(day.Day, DateTime.DaysInMonth((int)year, monthNumber)));
    }

    private DateOnly Clamp(DateOnly day)
    {
        if (earliest is { } first && day < first)
        {
            day = first;
        }

        // The latest bound is applied second, so it wins if earliest is after latest.
        if (latest is { } last && day > last)
        {
            day = last;
        }

        return day;
    }

    private void MoveTo(DateOnly target)
    {
        target = Clamp(target);
        // A move that clamps back onto the current cursor, such as pressing past a bound, skips
        // the render.
        if (target == cursor)
        {
            return;
        }

        cursor = target;
        Render();
    }

    private bool PreviousAllowed(DateOnly first)
    {
        // The first day of the DateOnly range has no day before it.
        if (first.DayNumber <= DateOnly.MinValue.DayNumber)
        {
            return false;
        }

        DateOnly before = DateOnly.FromDayNumber(first.DayNumber - 1);
        // The previous month is reachable when its last day is on or after earliest, even if
        // earliest falls mid-month.
        return earliest == null || before >= earliest;
    }

    private bool NextAllowed(DateOnly first)
    {
        DateOnly after = AddMonths(first, 1);
        // At 9999-12 AddMonths saturates to MaxValue, whose month start equals first, so the
        // second test refuses Next. Otherwise Next is allowed when the next month's first day is
        // on or before latest.
        return after > first && MonthStart(after) != first && (latest == null || after <= latest);
    }

    private string[] Weekdays()
    {
        CalendarNames dayNames = names;
        if (weekdayHeadings != null && headingsFirstDay == firstDay && ReferenceEquals(headingsNames, dayNames))
        {
            return weekdayHeadings;
        }

        string[] days = new string[7];
        for (int column = 0; column < days.Length; column++)
        {
            // Columns start at firstDay and wrap: with Monday first, column 0 takes ShortDays[1]
            // and column 6 takes ShortDays[0].
            days[column] = dayNames.ShortDays[((int)firstDay + column) % 7];
        }

        weekdayHeadings = days;
        headingsFirstDay = firstDay;
        headingsNames = dayNames;
        return days;
    }

    private void Render()
    {
        // Formatters exist only after SetWords, so Present before SetWords leaves the grid
        // untouched.
        if (titleFormatter == null || fullDateFormatter == null)
        {
            return;
        }

        DateOnly first = MonthStart(cursor);
        month.Update(first, titleFormatter.BusinessDate(first), Weekdays(), PreviousAllowed(first), NextAllowed(first),
            previousLabel, nextLabel);
        int populated = DateTime.DaysInMonth(first.Year, first.Month);
        // Blank cells before day 1: a month starting on Wednesday with Monday first gives (3 - 1 +
        // 7) % 7 = 2, so day 1 sits in slot 2.
        int leading = ((int)first.DayOfWeek - (int)firstDay + 7) % 7;
        // Six rows of seven fit every month, since at most 6 leading blanks plus 31 days use 37
        // slots.
        for (int slot = 0; slot < 42; slot++)
        {
            int day = slot - leading + 1;
            DayCell cell = month.Cells[slot];
            if (day < 1 || day > populated)
            {
                // Padding cells keep the month start as their date and get empty text, the outside
                // flag and no selectability.
                cell.Update(first, string.Empty, string.Empty, false, false, false, false, true, false, false, false, false);
                continue;
            }

            DateOnly value = new(first.Year, first.Month, day);
            bool chosen = selected == value;
            // A single date is selected, so chosen is passed as both start and end, while range
            // and row-edge flags are always false here.
            cell.Update(value, dayTexts[day], fullDateFormatter.BusinessDate(value), chosen, chosen, false, value == today, false,
                IsSelectable(value), value == cursor, false, false);
        }
    }
}

public sealed class DayCell : INotifyPropertyChanged
{
    private DateOnly date;
    private bool isStart;
    private bool isEnd;
    private bool isInRange;
    private bool isToday;
    private bool isSelectable;
    private bool isCursor;
    private bool bandRoundedLeft;
    private bool bandRoundedRight;
    private string text = string.Empty;
    private string automationName = string.Empty;
    private bool isOutside = true;

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler Changed;

    public DateOnly Date => date;
    public string Text => text;
    public string AutomationName => automationName;
    public bool IsStart => isStart;
    public bool IsEnd => isEnd;
    public bool IsInRange => isInRange;
    public bool IsToday => isToday;
    public bool IsOutside => isOutside;
    public bool IsSelectable => isSelectable;
    public bool IsCursor => isCursor;
    public bool IsBandRoundedLeft => bandRoundedLeft;
    public bool IsBandRoundedRight => bandRoundedRight;

    /// <summary>
    /// Space-separated names of the set flags among start, end, in, today and out.
    /// </summary>
    public string StateName => string.Join(' ', new[]
    {
        isStart ? "start" : null,
        isEnd ? "end" : null,
        isInRange ? "in" : null,
        isToday ? "today" : null,
        isOutside ? "out" : null
    }.Where(name => name != null));

    internal void Update(DateOnly newDate, string newText, string newAutomationName, bool isChosen, bool isEnd, bool inRange,
        bool isToday, bool isPadding, bool selectable, bool highlighted, bool isRowStart, bool isRowEnd)
    {
        bool changed = false;
        // The flag bit mask from before the update, compared afterwards to decide whether
        // StateName changed.
        int state = State();
        // Each Set raises PropertyChanged for its own property only when the value actually
        // differs.
        changed |= Set(ref date, newDate, nameof(Date));
        changed |= Set(ref text, newText, nameof(Text));
        changed |= Set(ref automationName, newAutomationName, nameof(AutomationName));
        changed |= Set(ref isStart, isChosen, nameof(IsStart));
        changed |= Set(ref this.isEnd, isEnd, nameof(IsEnd));
        changed |= Set(ref isInRange, inRange, nameof(IsInRange));
        changed |= Set(ref this.isToday, isToday, nameof(IsToday));
        changed |= Set(ref isOutside, isPadding, nameof(IsOutside));
        changed |= Set(ref isSelectable, selectable, nameof(IsSelectable));
        changed |= Set(ref isCursor, highlighted, nameof(IsCursor));
        changed |= Set(ref bandRoundedLeft, isRowStart, nameof(IsBandRoundedLeft));
        changed |= Set(ref bandRoundedRight, isRowEnd, nameof(IsBandRoundedRight));
        if (changed)
        {
            if (state != State())
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateName)));
            }

            // Changed fires once per update, however many properties changed.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private int State()
    {
        // One bit per flag that StateName reports; the other fields do not affect it.
        return (isStart ? 1 : 0) | (isEnd ? 2 : 0) | (isInRange ? 4 : 0) | (isToday ? 8 : 0) | (isOutside ? 16 : 0);
    }

    private bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
