using TalroVia.Application.Reporting;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Holds the draft behind the duration picker: the open tab, the dates being chosen, which of them
/// are valid, where the highlight sits, and which month each calendar shows.
///
/// The draft is separate from <see cref="Selection"/> on purpose. A half-typed date or a single
/// clicked day is not a valid range yet, but Apply is only enabled once <see cref="CanApply"/>,
/// so the page never reads an incomplete value, and Cancel can put the face back untouched.
///
/// A preset is a shortcut, not a mode: switching the calendars to one writes its dates into the
/// draft and it stays editable. A custom range is two independent inputs rather than a single string.
///
/// The picker holds no clock and no formatting settings of its own. The business time is injected
/// as <c>Today</c>, the first day of the week as a function so it is read when the picker opens,
/// and dates are rendered through the formatter placed on the page.
/// </summary>
public sealed partial class DurationPickerViewModel : LocalisedViewModel
{
    private const string DayOnly = "%d";
    private const string DayMonth = "d MMM";
    private const string DayMonthYear = "d MMM yyyy";
    private const string WeekdayDayMonth = "ddd d MMM";
    private const string MonthYear = "MMMM yyyy";
    private const string WeekdayDayMonthYear = "dddd d MMMM yyyy";

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> firstDayOfWeek;
    private readonly DateOnly? earliestDay;
    private readonly bool allowFutureDays;
    private readonly Func<ReportRange, string>? comparisonText;
    private readonly ReportPreset initialPreset;
    private readonly ReportRange? initialRange;
    private readonly DurationMonth[] months;
    private readonly bool startsOnAnyDate;

    private DateOnly todayValue;
    private DayOfWeek firstDay;
    private DurationSelection selection;
    private DateOnly draftFrom;
    private DateOnly? draftTo;
    private string fromText = string.Empty;
    private string toText = string.Empty;
    private bool fromInvalid;
    private bool toInvalid;
    private DateOnly viewMonth;
    private DateOnly cursor;
    private string name = string.Empty;
    private string dates = string.Empty;
    private string dayCountText = string.Empty;
    private string footerText = string.Empty;
    private bool applying;
    private bool anyDate;

    private readonly Dictionary<string, ValueFormatter> patternFormatters = [];
    private string[]? weekdayHeadings;
    private DayOfWeek weekdaysFirstDay;
    private CalendarNames? weekdayNames;

    public DurationPickerViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        DateOnly? earliestDay,
        IReadOnlyList<ReportPreset> presets,
        ReportPreset initialPreset,
        ReportRange? initialRange,
        string? limitedNote,
        Func<ReportRange, string>? comparisonText,
        int monthsShown = 2,
        bool startsOnAnyDate = false,
        bool allowFutureDays = false)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentOutOfRangeException.ThrowIfLessThan(monthsShown, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(monthsShown, 2);
        // At least one preset is required.
        if (presets.Count == 0)
            throw new ArgumentException(
                "A picker with no presets has nothing to start from.", nameof(presets));
        // The initial preset must be offered, unless it is Custom.
        if (initialPreset != ReportPreset.Custom && !presets.Contains(initialPreset))
            throw new ArgumentException(
                "The initial preset must be one the picker offers, or Custom.", nameof(initialPreset));

        this.localiser = localiser;
        this.formatter = formatter;
        this.today = today;
        this.firstDayOfWeek = firstDayOfWeek;
        this.earliestDay = earliestDay;
        this.allowFutureDays = allowFutureDays;
        this.comparisonText = comparisonText;
        this.startsOnAnyDate = startsOnAnyDate;
        anyDate = startsOnAnyDate;
        this.initialPreset = initialPreset;
        this.initialRange = initialRange;

        AvailablePresets = [.. presets];
        // A blank note is treated as absent, so HasLimitedNote stays false for whitespace.
        LimitedNote = string.IsNullOrWhiteSpace(limitedNote) ? null : limitedNote;
        months = [.. Enumerable.Range(0, monthsShown)
            .Select(index => new DurationMonth(isLeft: index == 0, isRight: index == monthsShown - 1))];
        Months = months;
        Presets = [.. AvailablePresets.Select(preset => new DurationPresetRow(preset))];

        todayValue = today();
        firstDay = firstDayOfWeek();
        // An explicit initial range takes priority. Its preset is then found by matching its dates
        // against the offered presets rather than trusting initialPreset.
        var seededRange = initialRange ?? ReportRange.Of(initialPreset, todayValue, firstDay);
        selection = new DurationSelection(
            initialRange is null ? initialPreset : PresetFor(seededRange.From, seededRange.To),
            seededRange);
        // The draft must be seeded before Resolve, because Resolve renders the grid and texts from
        // the draft fields.
        BeginDraftFromSelection();
        Resolve();
    }

    /// <summary>Raised with the committed selection when the user applies the draft.</summary>
    public event EventHandler<DurationSelection>? Applied;

    /// <summary>The range currently committed to the page.</summary>
    public DurationSelection Selection => selection;

    /// <summary>Whether the face currently answers "any date" rather than a real duration.</summary>
    public bool IsAnyDate => anyDate;

    /// <summary>The presets this picker offers, in display order.</summary>
    public IReadOnlyList<ReportPreset> AvailablePresets { get; }

    /// <summary>The preset list as rows, drawn and selected by the surface.</summary>
    public IReadOnlyList<DurationPresetRow> Presets { get; }

    /// <summary>The calendar months as their own objects, for lists that host them in place.</summary>
    public IReadOnlyList<DurationMonth> Months { get; }

    /// <summary>The calendar on the left, moved back with the previous-month control.</summary>
    public DurationMonth FirstMonth => months[0];

    /// <summary>The calendar on the right, or <see langword="null"/> when only one is shown.</summary>
    public DurationMonth? SecondMonth => months.Length > 1 ? months[1] : null;

    /// <summary>Whether two calendars are shown side by side.</summary>
    public bool HasSecondMonth => months.Length > 1;

    public string PickerName => localiser.Text(DurationPickerStringKeys.Name);

    public string AccessibleName => localiser.Text(
        DurationPickerStringKeys.FieldAccessibleName,
        new Dictionary<string, string> { ["name"] = name, ["dates"] = dates });

    public string PresetsName => localiser.Text(DurationPickerStringKeys.PresetsName);

    public string FromCaption => localiser.Text(DurationPickerStringKeys.From);

    public string ToCaption => localiser.Text(DurationPickerStringKeys.To);

    public string FromName => localiser.Text(DurationPickerStringKeys.FromName);

    public string ToName => localiser.Text(DurationPickerStringKeys.ToName);

    public string CancelLabel => localiser.Text(DurationPickerStringKeys.Cancel);

    public string ApplyLabel => localiser.Text(DurationPickerStringKeys.Apply);

    public string EscapeKey => localiser.Text(DurationPickerStringKeys.KeyEscape);

    public string EnterKey => localiser.Text(DurationPickerStringKeys.KeyEnter);

    public string PreviousMonthLabel => localiser.Text(DurationPickerStringKeys.PreviousMonth);

    public string NextMonthLabel => localiser.Text(DurationPickerStringKeys.NextMonth);

    /// <summary>
    /// What the active preset cannot show, or <see langword="null"/> when it is exact.
    /// A licensed page that caps a preset says so here rather than letting the trigger
    /// label and the runnable range silently disagree.
    /// </summary>
    public string? LimitedNote { get; }

    public bool HasLimitedNote => LimitedNote is not null;

    /// <summary>The committed name of the range, e.g. "Last 7 days" or "2–8 Apr".</summary>
    public string Name => name;

    /// <summary>The committed dates of the range, e.g. "21 May – 30 Jun" or "34 days".</summary>
    public string Dates => dates;

    /// <summary>The text of the first date field, kept while the draft is being typed.</summary>
    public string FromText => fromText;

    /// <summary>The text of the second date field, kept while the draft is being typed.</summary>
    public string ToText => toText;

    public bool FromInvalid => fromInvalid;

    public bool ToInvalid => toInvalid;

    /// <summary>How many days the draft spans, counted both ends.</summary>
    public string DayCountText => dayCountText;

    /// <summary>What the footer says: an error, a hint, or the comparison range.</summary>
    public string FooterText => footerText;

    /// <summary>Whether the footer has anything to say; the line is drawn only when it does.</summary>
    public bool HasFooterText => footerText.Length > 0;

    /// <summary>Whether the footer line shows an error rather than a hint or the comparison.</summary>
    public bool FooterIsError => fromInvalid || toInvalid;

    /// <summary>
    /// Apply needs both ends and no field marked invalid.
    /// </summary>
    public bool CanApply => draftTo is not null && !FooterIsError;

    /// <summary>The unsaved start of the range the user is choosing right now.</summary>
    public DateOnly DraftFrom => draftFrom;

    /// <summary>The unsaved end of the range, or <see langword="null"/> when only one day has been picked.</summary>
    public DateOnly? DraftTo => draftTo;

    /// <summary>The preset the draft currently matches, or <see cref="ReportPreset.Custom"/>.</summary>
    public ReportPreset DraftPreset => draftTo is { } to ? PresetFor(draftFrom, to) : ReportPreset.Custom;

    /// <summary>The highlighted day, which the arrow keys move through the month grid.</summary>
    public DateOnly CursorDate => cursor;

    /// <summary>The business time the picker was opened against, for describing a day in full.</summary>
    public DateOnly Today => todayValue;

    /// <summary>
    /// The row the picker is open at, so the page reads the open tab from the same source the
    /// list uses. Setting it to another row chooses that row's preset.
    /// </summary>
    public DurationPresetRow? SelectedPresetRow
    {
        // Null when the draft matches a preset that has no row, for example Custom when Custom is
        // not offered.
        get => Presets.FirstOrDefault(row => row.Preset == DraftPreset);
        set
        {
            // Returning when the row already matches the draft stops a binding that writes back
            // the same row from re-running ChoosePreset. For Custom, a re-run would drop the end
            // of the range.
            if (value is null || value.Preset == DraftPreset)
                return;

            ChoosePreset(value.Preset);
        }
    }

    /// <summary>
    /// Opens the picker on the committed selection. Drops any abandoned draft, re-reads today
    /// and the first day of the week, and rebuilds the calendars.
    /// </summary>
    public void Open()
    {
        // Today and the first day are re-read on every open, so a picker left open across midnight
        // or a settings change starts from current values.
        todayValue = today();
        firstDay = firstDayOfWeek();
        BeginDraftFromSelection();
        Render();
        NotifyAll();
    }

    /// <summary>Throws the draft away and puts the calendars back where the committed range is.</summary>
    public void Cancel()
    {
        BeginDraftFromSelection();
        Render();
        NotifyAll();
    }

    /// <summary>
    /// Writes the preset's own dates into the draft and switches the calendars to its months.
    /// Custom clears the end of the range and keeps its start.
    /// </summary>
    public void ChoosePreset(ReportPreset preset)
    {
        EnsureOffered(preset);
        if (preset == ReportPreset.Custom)
        {
            // Only the end is dropped, so the kept start waits for one more click to become a
            // range, and CanApply is false until then.
            draftTo = null;
        }
        else
        {
            var range = ReportRange.Of(preset, todayValue, firstDay);
            draftFrom = range.From;
            draftTo = range.To;
            cursor = Clamp(range.To);
            viewMonth = ClampView(MonthStart(range.To));
        }

        ClearErrors();
        SyncTexts();
        Render();
        NotifyDraft();
    }

    /// <summary>
    /// One click on a day. First click starts the range, second ends it, and a third starts
    /// over from that day, which is how a user walks back a range they have gone past.
    /// </summary>
    public bool ClickDay(DateOnly day)
    {
        if (!IsSelectable(day))
            return false;

        cursor = day;
        if (draftTo is null)
        {
            var start = draftFrom;
            // A second click before the start swaps the ends rather than producing a backwards
            // range. Example: a start of 12 Jun and a click on 5 Jun gives 5–12 Jun.
            draftFrom = day < start ? day : start;
            draftTo = day < start ? start : day;
        }
        else
        {
            // With a complete range, the click starts a fresh single-day draft, and the end is
            // open again until the next click.
            draftFrom = day;
            draftTo = null;
        }

        ClearErrors();
        SyncTexts();
        Render();
        NotifyDraft();
        return true;
    }

    /// <summary>
    /// Parses the first field. Nothing is written when the text is not a date, so the face keeps
    /// its last good value and the field is marked rather than silently reset.
    /// </summary>
    public bool CommitFrom(string? text)
    {
        if (!TryReadDay(text, out var day))
        {
            Reject(isFrom: true, text);
            return false;
        }

        draftFrom = day;
        // Moving the start past the end drags the end along, so the draft never has From after To.
        if (draftTo is { } to && to < day)
            draftTo = day;

        Accepted(focus: day);
        return true;
    }

    /// <summary>Reads a typed day in the business's date format; blank or unreadable text is no day.</summary>
    private bool TryReadDay(string? text, out DateOnly day)
    {
        day = default;
        return !string.IsNullOrWhiteSpace(text) && DateInput.TryParse(text.Trim(), formatter.Profile, out day);
    }

    /// <summary>
    /// Parses the second field. An empty one is allowed while a single day is being chosen, and a
    /// date before the first one is pulled up to it.
    /// </summary>
    public bool CommitTo(string? text)
    {
        // An empty end field is accepted only while the draft has no end. Once an end exists,
        // clearing the field is read as bad input.
        if (draftTo is null && string.IsNullOrWhiteSpace(text))
        {
            toInvalid = false;
            toText = string.Empty;
            RenderFooter();
            NotifyDraft();
            return true;
        }

        if (!TryReadDay(text, out var day))
        {
            Reject(isFrom: false, text);
            return false;
        }

        // An end typed before the start collapses to a one-day range on the start rather than
        // being rejected.
        draftTo = day < draftFrom ? draftFrom : day;
        Accepted(draftTo.Value);
        return true;
    }

    /// <summary>Moves the view back by one month, never before the earliest one.</summary>
    public void PreviousMonth()
    {
        if (!CanShowPrevious())
            return;

        viewMonth = viewMonth.AddMonths(-1);
        KeepCursorInView();
        Render();
        NotifyDraft();
    }

    /// <summary>Moves the view forward by one month, never past the current one unless future days are allowed.</summary>
    public void NextMonth()
    {
        if (!CanShowNext())
            return;

        viewMonth = viewMonth.AddMonths(1);
        KeepCursorInView();
        Render();
        NotifyDraft();
    }

    /// <summary>Moves the highlight through the grid, scrolling when it leaves the visible months.</summary>
    public void MoveCursor(int days) => MoveCursorTo(cursor.AddDays(days));

    /// <summary>Moves the highlight by whole months, keeping the same day of the month where possible.</summary>
    public void MoveCursorMonths(int monthsToMove) => MoveCursorTo(cursor.AddMonths(monthsToMove));

    /// <summary>Commits a preset immediately, without going through the draft, for shortcuts.</summary>
    public void Select(ReportPreset preset)
    {
        EnsureOffered(preset);
        todayValue = today();
        firstDay = firstDayOfWeek();
        // Choosing Custom as a shortcut keeps the committed dates and only relabels them.
        selection = preset == ReportPreset.Custom
            ? new DurationSelection(ReportPreset.Custom, selection.Range)
            : new DurationSelection(preset, ReportRange.Of(preset, todayValue, firstDay));
        // Any explicit commit leaves the "any date" state. Only Reset can return to it.
        anyDate = false;
        RenderFace();
        BeginDraftFromSelection();
        Render();
        NotifyAll();
    }

    /// <summary>
    /// Commits the draft — the days typed or clicked, named by the preset they make up — and tells the page
    /// through <see cref="Applied"/>. False while the draft cannot be applied, or while an apply is under way.
    /// </summary>
    public bool Apply()
    {
        if (applying || !CanApply || draftTo is not { } to) return false;
        applying = true;
        try
        {
            todayValue = today();
            firstDay = firstDayOfWeek();
            selection = new DurationSelection(PresetFor(draftFrom, to), new ReportRange(draftFrom, to));
            anyDate = false;
            RenderFace();
            BeginDraftFromSelection();
            Render();
            NotifyAll();
            Applied?.Invoke(this, selection);
        }
        finally
        {
            applying = false;
        }
        return true;
    }

    /// <summary>Commits an explicit range, for places that pick a range directly.</summary>
    public void SelectRange(ReportRange range)
    {
        todayValue = today();
        firstDay = firstDayOfWeek();
        selection = new DurationSelection(PresetFor(range.From, range.To), range);
        anyDate = false;
        RenderFace();
        BeginDraftFromSelection();
        Render();
        NotifyAll();
    }

    public string DescribeRange(ReportRange range) => RangeText(range, withYear: false);

    public string DescribeDate(DateOnly day) => Format(day, DayMonth);

    public string DescribeDay(DateOnly day) => Format(day, WeekdayDayMonth);

    /// <summary>
    /// Puts the face back to its factory value and drops the draft with it, so the page behind
    /// sees nothing pending. A page that starts on "any date" resets to that state rather than to
    /// a concrete range.
    /// </summary>
    public void Reset()
    {
        todayValue = today();
        firstDay = firstDayOfWeek();
        // A Custom start needs a concrete range to come back to. Without one, the preset's window
        // is recomputed against today.
        selection = initialPreset == ReportPreset.Custom && initialRange is { } range
            ? new DurationSelection(ReportPreset.Custom, range)
            : new DurationSelection(initialPreset, ReportRange.Of(initialPreset, todayValue, firstDay));
        anyDate = startsOnAnyDate;
        RenderFace();
        BeginDraftFromSelection();
        Render();
        NotifyAll();
    }

    /// <summary>
    /// Formats a business date with the working place's profile, for surfaces that ask the
    /// picker for the wording of a preset day rather than for one read off their own calendar.
    /// </summary>
    public string FormatDay(DateOnly day) => formatter.BusinessDate(day);

    protected override void Resolve()
    {
        // Cached pattern formatters copy the formatter's profile when they are built, so they are
        // dropped whenever localisation is resolved again.
        patternFormatters.Clear();
        RenderFace();
        SyncTexts();
        Render();
    }

    private static DateOnly MonthStart(DateOnly day) => new(day.Year, day.Month, 1);

    private void BeginDraftFromSelection()
    {
        var range = selection.Range;
        draftFrom = range.From;
        draftTo = range.To;
        cursor = Clamp(range.To);
        viewMonth = ClampView(MonthStart(range.To));
        ClearErrors();
        SyncTexts();
    }

    private void EnsureOffered(ReportPreset preset)
    {
        if (!AvailablePresets.Contains(preset))
            throw new ArgumentOutOfRangeException(nameof(preset), preset, "This picker does not offer that preset.");
    }

    private bool IsSelectable(DateOnly day)
    {
        if (!allowFutureDays && day > todayValue)
            return false;

        // A null earliest day means no lower limit. The upper limit is today unless future days
        // are allowed.
        return earliestDay is null || day >= earliestDay;
    }

    private DateOnly Clamp(DateOnly day)
    {
        if (!allowFutureDays && day > todayValue)
            day = todayValue;
        if (earliestDay is { } earliest && day < earliest)
            day = earliest;
        return day;
    }

    private DateOnly ClampView(DateOnly month)
    {
        var current = MonthStart(todayValue);
        if (!allowFutureDays && month > current)
            month = current;
        if (earliestDay is { } earliest)
        {
            // With two calendars, viewMonth is the right-hand month, so it must sit at least one
            // month after the earliest day's month. Otherwise the left calendar would open before
            // anything selectable. Example: earliest 10 Mar with two months gives a floor of 1
            // Apr.
            var first = MonthStart(earliest).AddMonths(months.Length - 1);
            if (month < first)
                month = first > current ? current : first;
        }
        return month;
    }

    /// <summary>
    /// viewMonth always names the right-most calendar. With one calendar this is viewMonth itself;
    /// with two it is the month before.
    /// </summary>
    private DateOnly LeftMonth => viewMonth.AddMonths(-(months.Length - 1));

    private bool CanShowPrevious() => earliestDay is null || LeftMonth > MonthStart(earliestDay.Value);

    /// <summary>
    /// Without future days, the right-hand calendar stops at the current month.
    /// </summary>
    private bool CanShowNext() => allowFutureDays || viewMonth < MonthStart(todayValue);

    private void KeepCursorInView()
    {
        var month = MonthStart(cursor);
        if (month >= LeftMonth && month <= viewMonth)
            return;

        var target = month < LeftMonth ? LeftMonth : viewMonth;
        // Keeps the day of the month but caps it at the target month's length. Example: a cursor
        // on 31 Jan pulled into February lands on 28 or 29 Feb.
        var day = Math.Min(cursor.Day, DateTime.DaysInMonth(target.Year, target.Month));
        cursor = Clamp(new DateOnly(target.Year, target.Month, day));
    }

    private void MoveCursorTo(DateOnly target)
    {
        // Clamping first means an arrow pressed at the earliest day or at today becomes a no-op,
        // with no render or notification.
        target = Clamp(target);
        if (target == cursor)
            return;

        cursor = target;
        var month = MonthStart(target);
        if (month < LeftMonth)
            viewMonth = month.AddMonths(months.Length - 1);
        else if (month > viewMonth)
            viewMonth = month;

        Render();
        NotifyDraft();
    }

    private void Reject(bool isFrom, string? text)
    {
        if (isFrom)
        {
            fromInvalid = true;
            // The rejected text is kept as typed so the field shows what was entered. The draft
            // dates themselves are left unchanged.
            fromText = text ?? string.Empty;
        }
        else
        {
            toInvalid = true;
            toText = text ?? string.Empty;
        }

        RenderFooter();
        NotifyDraft();
    }

    private void Accepted(DateOnly focus)
    {
        cursor = Clamp(focus);
        // The view follows the end of the draft, or the start when there is no end, so the latest
        // chosen day stays visible.
        viewMonth = ClampView(MonthStart(draftTo ?? draftFrom));
        KeepCursorInView();
        // Errors are cleared before SyncTexts, because SyncTexts rewrites both fields from the
        // draft dates and would otherwise sit next to a stale error.
        ClearErrors();
        SyncTexts();
        Render();
        NotifyDraft();
    }

    private void ClearErrors()
    {
        fromInvalid = false;
        toInvalid = false;
    }

    /// <summary>The preset whose window equals the given dates, or Custom when none does.</summary>
    private ReportPreset PresetFor(DateOnly from, DateOnly to)
    {
        var range = new ReportRange(from, to);
        foreach (var preset in AvailablePresets)
            if (preset != ReportPreset.Custom && ReportRange.Of(preset, todayValue, firstDay) == range)
                return preset;
        return ReportPreset.Custom;
    }

    private void SyncTexts()
    {
        fromText = formatter.BusinessDate(draftFrom);
        toText = draftTo is { } to ? formatter.BusinessDate(to) : string.Empty;
        // A draft with no end counts as one day, the start alone.
        dayCountText = DaysText(draftTo is { } end ? new ReportRange(draftFrom, end).Days : 1);
    }

    private void Render()
    {
        var view = viewMonth;
        var preset = DraftPreset;
        foreach (var row in Presets)
            row.Update(PresetName(row.Preset), row.Preset == preset);

        var weekdays = Weekdays();
        for (var i = 0; i < months.Length; i++)
        {
            // With two calendars, index 0 is viewMonth minus one month and index 1 is viewMonth,
            // matching LeftMonth.
            var first = view.AddMonths(i - (months.Length - 1));
            var month = months[i];
            month.Update(first, Format(first, MonthYear), weekdays, CanShowPrevious(), CanShowNext(),
                PreviousMonthLabel, NextMonthLabel);
            RenderCells(month, first);
        }

        RenderFooter();
    }

    private void RenderCells(DurationMonth month, DateOnly first)
    {
        var inMonth = DateTime.DaysInMonth(first.Year, first.Month);
        // The grid starts on the chosen first day of the week, so a month that does not open on it
        // is preceded by empty cells.
        var leading = ((int)first.DayOfWeek - (int)firstDay + 7) % 7;

        // 42 cells are six rows of seven. That is enough for a 31-day month after six leading
        // cells (6 + 31 = 37), so every month fits in the same fixed grid.
        for (var cell = 0; cell < 42; cell++)
        {
            var number = cell - leading + 1;
            var target = month.Cells[cell];
            if (number < 1 || number > inMonth)
            {
                target.Update(first, string.Empty, string.Empty, isChosen: false, isEnd: false, inRange: false,
                    isToday: false, isPadding: true, selectable: false, highlighted: false, isRowStart: false,
                    isRowEnd: false);
                continue;
            }

            var day = new DateOnly(first.Year, first.Month, number);
            // Days count as inside the range only once an end exists. A lone start is marked
            // chosen but draws no band.
            var inside = draftTo is { } to && day >= draftFrom && day <= to;
            var column = cell % 7;
            target.Update(
                day,
                formatter.Count(number),
                Format(day, WeekdayDayMonthYear),
                isChosen: day == draftFrom,
                isEnd: draftTo == day,
                inRange: inside,
                isToday: day == todayValue,
                isPadding: false,
                selectable: IsSelectable(day),
                highlighted: day == cursor,
                isRowStart: inside && (column == 0 || number == 1),
                isRowEnd: inside && (column == 6 || number == inMonth));
        }
    }

    private void RenderFooter()
    {
        if (fromInvalid || toInvalid)
        {
            // The hint shows today's date in the business format as an example of input that will
            // parse.
            footerText = localiser.Text(
                DurationPickerStringKeys.InvalidDate,
                new Dictionary<string, string>
                {
                    ["example"] = formatter.BusinessDate(todayValue),
                });
            return;
        }

        // A draft without an end asks for the last day instead of showing a comparison.
        if (draftTo is not { } to)
            footerText = localiser.Text(DurationPickerStringKeys.ChooseLastDay);
        else
        {
            var comparison = comparisonText?.Invoke(new ReportRange(draftFrom, to));
            // A blank comparison leaves the footer empty, so HasFooterText is false and the line
            // is not drawn.
            footerText = string.IsNullOrWhiteSpace(comparison)
                ? string.Empty
                : localiser.Text(
                    DurationPickerStringKeys.ComparedWith,
                    new Dictionary<string, string> { ["range"] = comparison });
        }
    }

    private void RenderFace()
    {
        var range = selection.Range;
        (name, dates) = anyDate
            ? (localiser.Text(DurationPickerStringKeys.AnyDate), string.Empty)
            : selection.Preset switch
            {
                ReportPreset.Custom => (CustomName(range), DaysText(range.Days)),
                ReportPreset.Today or ReportPreset.Yesterday => (PresetName(selection.Preset), Format(range.From, WeekdayDayMonth)),
                ReportPreset.PreviousMonth => (PresetName(selection.Preset), Format(range.From, MonthYear)),
                ReportPreset.LastYear => (PresetName(selection.Preset), RangeText(range, true)),
                _ => (PresetName(selection.Preset), RangeText(range, false)),
            };
    }

    /// <summary>
    /// A single-day custom range uses the plain business date rather than a range joined with
    /// itself.
    /// </summary>
    private string CustomName(ReportRange range) =>
        range.From == range.To ? formatter.BusinessDate(range.From) : RangeText(range, withYear: true);

    /// <summary>
    /// Writes a shared month or year only once, on the end date, which is how a
    /// 30 September–30 October range reads as "30 Sep – 30 Oct 2026" rather than repeating 2026.
    /// </summary>
    private string RangeText(ReportRange range, bool withYear)
    {
        var from = range.From;
        var to = range.To;
        if (from == to)
            return Format(from, withYear ? DayMonthYear : DayMonth);

        var sameYear = from.Year == to.Year;
        var sameMonth = sameYear && from.Month == to.Month;
        // Example: 3–9 Apr in the same year gives "3" and "9 Apr". 28 Dec to 3 Jan gives both ends
        // with their years.
        var fromPattern = sameMonth ? DayOnly : sameYear ? DayMonth : DayMonthYear;
        // The end carries the year whenever the caller asks for it or the years differ. The start
        // carries it only when the years differ.
        var toPattern = withYear || !sameYear ? DayMonthYear : DayMonth;
        return localiser.Text(
            DurationPickerStringKeys.RangeJoiner,
            new Dictionary<string, string>
            {
                ["from"] = Format(from, fromPattern),
                ["to"] = Format(to, toPattern),
            });
    }

    private string DaysText(int count) => localiser.Plural(
        DurationPickerStringKeys.Days,
        count,
        new Dictionary<string, string> { ["count"] = formatter.Count(count) });

    private string PresetName(ReportPreset preset) => localiser.Text(preset switch
    {
        ReportPreset.Today => DurationPickerStringKeys.PresetToday,
        ReportPreset.Yesterday => DurationPickerStringKeys.PresetYesterday,
        ReportPreset.ThisWeek => DurationPickerStringKeys.PresetThisWeek,
        ReportPreset.Last7Days => DurationPickerStringKeys.PresetLast7Days,
        ReportPreset.Last30Days => DurationPickerStringKeys.PresetLast30Days,
        ReportPreset.ThisMonth => DurationPickerStringKeys.PresetThisMonth,
        ReportPreset.PreviousMonth => DurationPickerStringKeys.PresetPreviousMonth,
        ReportPreset.LastWeek => DurationPickerStringKeys.PresetLastWeek,
        ReportPreset.ThisQuarter => DurationPickerStringKeys.PresetThisQuarter,
        ReportPreset.ThisYear => DurationPickerStringKeys.PresetThisYear,
        ReportPreset.LastYear => DurationPickerStringKeys.PresetLastYear,
        _ => DurationPickerStringKeys.PresetCustom,
    });

    /// <summary>
    /// One heading per column of the grid, starting on the chosen first day of the week.
    /// Recomputed only when the first day or the calendar names change, not every render.
    /// </summary>
    private string[] Weekdays()
    {
        var calendar = formatter.Calendar;
        var cached = weekdayHeadings;
        // The cache is tied to the calendar-names instance by reference. A new names object, even
        // with equal content, rebuilds the headings.
        if (cached is not null && weekdaysFirstDay == firstDay && ReferenceEquals(weekdayNames, calendar))
            return cached;

        var headings = new string[7];
        for (var i = 0; i < headings.Length; i++)
            headings[i] = calendar.ShortDays[((int)firstDay + i) % 7];

        weekdayHeadings = headings;
        weekdaysFirstDay = firstDay;
        weekdayNames = calendar;
        return headings;
    }

    private string Format(DateOnly day, string pattern)
    {
        // The working place's own profile and time zone, with only the date pattern swapped.
        // Formatters are cached per pattern rather than built for every cell.
        if (!patternFormatters.TryGetValue(pattern, out var dayFormatter))
        {
            dayFormatter = new ValueFormatter(
                formatter.Profile with { DatePattern = pattern },
                formatter.TimeZone,
                formatter.Calendar);
            patternFormatters[pattern] = dayFormatter;
        }
        return dayFormatter.BusinessDate(day);
    }

    private void NotifyAll() => Notify(string.Empty);

    private void NotifyDraft()
    {
        Notify(nameof(SelectedPresetRow));
        Notify(nameof(FromText));
        Notify(nameof(ToText));
        Notify(nameof(FromInvalid));
        Notify(nameof(ToInvalid));
        Notify(nameof(DayCountText));
        Notify(nameof(FooterText));
        Notify(nameof(HasFooterText));
        Notify(nameof(FooterIsError));
        Notify(nameof(CanApply));
        Notify(nameof(CursorDate));
    }
}
