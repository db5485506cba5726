/*
 * Names the localisation keys for the staff attendance screens as static readonly ResourceKey
 * fields. Each is made once through ResourceKey.For from a dotted string under stf.attendance, so
 * other code refers to a field instead of repeating a literal key string. The fields are grouped
 * by the part of the screen their key path names: tabs, the day navigator, tiles, the day table,
 * the strip, the confirm window and notices, the register, the day and paid panels, the pay
 * breakdown and the audit. Labels exposes a subset of these same instances under snake_case names
 * for markup lookup. The class carries an EditionFeature attribute naming Feature.StaffAttendance.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Today screen — an organisation's day-to-day attendance: the two period tabs,
/// and the day itself with its tiles, its table, and its pay panel. Nested under
/// <c>stf.attendance.</c>, like Liability and Advance.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public static class StaffAttendanceStringKeys
{
    /// <summary>
    /// Field names and key paths do not always match word for word, so search by key string as well
    /// as field name: TodayDateName resolves to stf.attendance.today.date and RegisterMonthName to
    /// stf.attendance.register.month. The compiler does not check these literals against any
    /// resource, so a mistyped key still builds.
    /// </summary>
    public static readonly ResourceKey TabToday = ResourceKey.For("stf.attendance.tab.today");
    public static readonly ResourceKey TabRegister = ResourceKey.For("stf.attendance.tab.register");
    /// <summary>
    /// TabsName sits under tabs, plural, a path separate from the two tab.* keys above, and is
    /// reachable in Labels as tabs_name.
    /// </summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("stf.attendance.tabs.name");

    /// <summary>Shown with a refusal the use case returned.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("stf.attendance.refused");
    /// <summary>Shown when the register could not be reached at all.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("stf.attendance.failed");

    /// <summary>Used for closing a window and for giving one up, and by the Today screen.</summary>
    public static readonly ResourceKey Close = ResourceKey.For("stf.attendance.close");
    /// <summary>
    /// Close and Cancel are in Labels as close and cancel. The member pay class also has a Cancel
    /// mapped as cancel, but its key is stf.member.cancel, so each screen's dictionary resolves the
    /// same markup name to its own key.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("stf.attendance.cancel");

    /// <summary>
    /// These navigator keys sit under stf.attendance.today and are separate strings from the
    /// register's previous and next keys further down. Their markup names differ only by prefix:
    /// today_previous versus register_previous.
    /// </summary>
    public static readonly ResourceKey TodayPrevious = ResourceKey.For("stf.attendance.today.previous");
    public static readonly ResourceKey TodayNext = ResourceKey.For("stf.attendance.today.next");
    public static readonly ResourceKey TodayGoToday = ResourceKey.For("stf.attendance.today.go_today");
    public static readonly ResourceKey TodayDateName = ResourceKey.For("stf.attendance.today.date");
    public static readonly ResourceKey TodayCalendar = ResourceKey.For("stf.attendance.today.calendar");
    /// <summary>
    /// MarkEveryone is mapped in Labels as today_mark_everyone, a markup name that does not follow
    /// the field name.
    /// </summary>
    public static readonly ResourceKey MarkEveryone = ResourceKey.For("stf.attendance.today.mark_everyone");

    /// <summary>
    /// Only the three base tile keys appear in Labels. The .none, .names and .entry variants below
    /// do not, so markup cannot fetch them through Labels by name.
    /// </summary>
    public static readonly ResourceKey TileInNow = ResourceKey.For("stf.attendance.tile.in_now");
    public static readonly ResourceKey TileAbsent = ResourceKey.For("stf.attendance.tile.absent");
    public static readonly ResourceKey TileNotMarked = ResourceKey.For("stf.attendance.tile.not_marked");
    /// <summary>
    /// Each .none key is nested one level under its tile's path: stf.attendance.tile.in_now.none
    /// sits under stf.attendance.tile.in_now. They are distinct keys despite the shared prefix.
    /// </summary>
    public static readonly ResourceKey TileInNowNone = ResourceKey.For("stf.attendance.tile.in_now.none");
    public static readonly ResourceKey TileAbsentNone = ResourceKey.For("stf.attendance.tile.absent.none");
    public static readonly ResourceKey TileNotMarkedNone = ResourceKey.For("stf.attendance.tile.not_marked.none");
    public static readonly ResourceKey TileNotMarkedNames = ResourceKey.For("stf.attendance.tile.not_marked.names");
    public static readonly ResourceKey TileAbsentEntry = ResourceKey.For("stf.attendance.tile.absent.entry");
    /// <summary>
    /// ListSeparator is a keyed resource rather than a literal, so the separator it supplies can
    /// differ per language; it is not in Labels.
    /// </summary>
    public static readonly ResourceKey ListSeparator = ResourceKey.For("stf.attendance.list.separator");

    /// <summary>
    /// The five column keys share stf.attendance.today.column, and each is in Labels with a
    /// today_column_ prefix. The register's person column is a separate key,
    /// stf.attendance.register.column.person.
    /// </summary>
    public static readonly ResourceKey TodayColumnPerson = ResourceKey.For("stf.attendance.today.column.person");
    public static readonly ResourceKey TodayColumnToday = ResourceKey.For("stf.attendance.today.column.today");
    public static readonly ResourceKey TodayColumnCameIn = ResourceKey.For("stf.attendance.today.column.came_in");
    public static readonly ResourceKey TodayColumnLeft = ResourceKey.For("stf.attendance.today.column.left");
    public static readonly ResourceKey TodayColumnNote = ResourceKey.For("stf.attendance.today.column.note");
    /// <summary>
    /// CameInNow and LeftNow are in Labels as today_came_in_now and today_left_now. CameAt and
    /// LeftAt, under the same today path, are not.
    /// </summary>
    public static readonly ResourceKey CameInNow = ResourceKey.For("stf.attendance.today.came_in_now");
    public static readonly ResourceKey LeftNow = ResourceKey.For("stf.attendance.today.left_now");
    public static readonly ResourceKey CameAt = ResourceKey.For("stf.attendance.today.came_at");
    public static readonly ResourceKey LeftAt = ResourceKey.For("stf.attendance.today.left_at");
    /// <summary>
    /// No key from Late through StatusName appears in Labels.
    /// </summary>
    public static readonly ResourceKey Late = ResourceKey.For("stf.attendance.today.late");
    /// <summary>
    /// SubShift and SubShiftOnly are sibling keys, sub.shift and sub.shift_only, under
    /// stf.attendance.today.sub.
    /// </summary>
    public static readonly ResourceKey SubShift = ResourceKey.For("stf.attendance.today.sub.shift");
    public static readonly ResourceKey SubShiftOnly = ResourceKey.For("stf.attendance.today.sub.shift_only");
    public static readonly ResourceKey NoteCountsPresent = ResourceKey.For("stf.attendance.today.note.counts_present");
    public static readonly ResourceKey NoteEarnsNothing = ResourceKey.For("stf.attendance.today.note.earns_nothing");
    public static readonly ResourceKey NoteMarkedBy = ResourceKey.For("stf.attendance.today.note.marked_by");
    public static readonly ResourceKey NoteWeekOff = ResourceKey.For("stf.attendance.today.note.week_off");
    public static readonly ResourceKey NoteHoliday = ResourceKey.For("stf.attendance.today.note.holiday");
    /// <summary>
    /// StatusName is not in Labels, while StatusPlaceholder is, as today_status_placeholder.
    /// StatusNotMarked near the end is yet another key, under stf.attendance.status rather than
    /// today.
    /// </summary>
    public static readonly ResourceKey StatusName = ResourceKey.For("stf.attendance.today.status_name");
    /// <summary>
    /// Dash has no today segment in its path (stf.attendance.dash) and is mapped in Labels simply
    /// as dash.
    /// </summary>
    public static readonly ResourceKey Dash = ResourceKey.For("stf.attendance.dash");
    public static readonly ResourceKey StatusPlaceholder = ResourceKey.For("stf.attendance.today.status_placeholder");
    public static readonly ResourceKey TodayEmpty = ResourceKey.For("stf.attendance.today.empty");

    /// <summary>
    /// Of the eight strip keys only StripLeftAt, StripSave and StripTimeName are in Labels; lead,
    /// text, yesterday, needs_time and no_fix are not.
    /// </summary>
    public static readonly ResourceKey StripLead = ResourceKey.For("stf.attendance.strip.lead");
    public static readonly ResourceKey StripText = ResourceKey.For("stf.attendance.strip.text");
    public static readonly ResourceKey StripYesterday = ResourceKey.For("stf.attendance.strip.yesterday");
    public static readonly ResourceKey StripLeftAt = ResourceKey.For("stf.attendance.strip.left_at");
    public static readonly ResourceKey StripSave = ResourceKey.For("stf.attendance.strip.save");
    public static readonly ResourceKey StripTimeName = ResourceKey.For("stf.attendance.strip.time_name");
    public static readonly ResourceKey StripNeedsTime = ResourceKey.For("stf.attendance.strip.needs_time");
    public static readonly ResourceKey StripNoFix = ResourceKey.For("stf.attendance.strip.no_fix");

    /// <summary>
    /// Of the confirm keys, title, note and go are in Labels, while the text, nobody and skipped
    /// keys are not.
    /// </summary>
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("stf.attendance.confirm.title");
    /// <summary>
    /// ConfirmTextDays resolves to stf.attendance.confirm.text; the field name carries a word the
    /// key string lacks.
    /// </summary>
    public static readonly ResourceKey ConfirmTextDays = ResourceKey.For("stf.attendance.confirm.text");
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("stf.attendance.confirm.note");
    public static readonly ResourceKey ConfirmGo = ResourceKey.For("stf.attendance.confirm.go");
    public static readonly ResourceKey ConfirmNobody = ResourceKey.For("stf.attendance.confirm.nobody");
    public static readonly ResourceKey ConfirmSkipped = ResourceKey.For("stf.attendance.confirm.skipped");
    /// <summary>
    /// None of the five notice keys appear in Labels.
    /// </summary>
    public static readonly ResourceKey NoticeMarked = ResourceKey.For("stf.attendance.notice.marked");
    public static readonly ResourceKey NoticeSkipped = ResourceKey.For("stf.attendance.notice.skipped");
    public static readonly ResourceKey NoticeExitSaved = ResourceKey.For("stf.attendance.notice.exit_saved");
    public static readonly ResourceKey NoticeDaySaved = ResourceKey.For("stf.attendance.notice.day_saved");
    public static readonly ResourceKey NoticeNothingChanged = ResourceKey.For("stf.attendance.notice.nothing_changed");

    /// <summary>
    /// Register keys sit under stf.attendance.register, and the totals are nested one level deeper
    /// under register.total.
    /// </summary>
    public static readonly ResourceKey RegisterPrevious = ResourceKey.For("stf.attendance.register.previous");
    public static readonly ResourceKey RegisterNext = ResourceKey.For("stf.attendance.register.next");
    public static readonly ResourceKey RegisterMonthName = ResourceKey.For("stf.attendance.register.month");
    public static readonly ResourceKey RegisterTitle = ResourceKey.For("stf.attendance.register.title");
    public static readonly ResourceKey RegisterHint = ResourceKey.For("stf.attendance.register.hint");
    public static readonly ResourceKey RegisterColumnPerson = ResourceKey.For("stf.attendance.register.column.person");
    /// <summary>
    /// The totals RegisterPresent through RegisterHours are in Labels as register_total_present and
    /// so on. TotalHalf, though under the same total path, is not.
    /// </summary>
    public static readonly ResourceKey RegisterPresent = ResourceKey.For("stf.attendance.register.total.present");
    public static readonly ResourceKey RegisterAbsent = ResourceKey.For("stf.attendance.register.total.absent");
    public static readonly ResourceKey RegisterLeave = ResourceKey.For("stf.attendance.register.total.leave");
    public static readonly ResourceKey RegisterUnmarked = ResourceKey.For("stf.attendance.register.total.unmarked");
    public static readonly ResourceKey RegisterHours = ResourceKey.For("stf.attendance.register.total.hours");
    public static readonly ResourceKey TotalHalf = ResourceKey.For("stf.attendance.register.total.half");
    /// <summary>
    /// RegisterHoursValue is stf.attendance.register.hours, one level above
    /// stf.attendance.register.total.hours held by RegisterHours. The two are separate keys, and
    /// only RegisterHours is in Labels.
    /// </summary>
    public static readonly ResourceKey RegisterHoursValue = ResourceKey.For("stf.attendance.register.hours");
    public static readonly ResourceKey LegendPaid = ResourceKey.For("stf.attendance.register.legend.paid");
    /// <summary>
    /// RegisterTitle and RegisterEmpty are not in Labels, while LegendPaid is, as
    /// register_legend_paid.
    /// </summary>
    public static readonly ResourceKey RegisterEmpty = ResourceKey.For("stf.attendance.register.empty");

    /// <summary>
    /// CellPaid is nested under CellName's path as stf.attendance.register.cell.paid; neither is in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey CellName = ResourceKey.For("stf.attendance.register.cell");
    public static readonly ResourceKey CellPaid = ResourceKey.For("stf.attendance.register.cell.paid");

    /// <summary>
    /// DayTitle is not in Labels, while DaySubtitle is. PaidTitle, under stf.attendance.paid rather
    /// than day, is in Labels as paid_title.
    /// </summary>
    public static readonly ResourceKey DayTitle = ResourceKey.For("stf.attendance.day.title");
    public static readonly ResourceKey DaySubtitle = ResourceKey.For("stf.attendance.day.subtitle");
    public static readonly ResourceKey PaidTitle = ResourceKey.For("stf.attendance.paid.title");
    /// <summary>
    /// DateShort and DateLong sit directly under stf.attendance.date and are not in Labels.
    /// </summary>
    public static readonly ResourceKey DateShort = ResourceKey.For("stf.attendance.date.short");
    public static readonly ResourceKey DateLong = ResourceKey.For("stf.attendance.date.long");
    /// <summary>
    /// PillFree is in Labels as day_pill_free; PillPaid is not.
    /// </summary>
    public static readonly ResourceKey PillFree = ResourceKey.For("stf.attendance.day.pill.free");
    public static readonly ResourceKey PillPaid = ResourceKey.For("stf.attendance.day.pill.paid");

    /// <summary>
    /// All seven field keys, FieldStatus through FieldWhy, plus HintWhy are in Labels under field_
    /// and hint_ names.
    /// </summary>
    public static readonly ResourceKey FieldStatus = ResourceKey.For("stf.attendance.field.status");
    public static readonly ResourceKey FieldCameIn = ResourceKey.For("stf.attendance.field.came_in");
    public static readonly ResourceKey FieldLeft = ResourceKey.For("stf.attendance.field.left");
    public static readonly ResourceKey FieldCameBack = ResourceKey.For("stf.attendance.field.came_back");
    public static readonly ResourceKey FieldLeftAgain = ResourceKey.For("stf.attendance.field.left_again");
    public static readonly ResourceKey FieldNote = ResourceKey.For("stf.attendance.field.note");
    public static readonly ResourceKey FieldWhy = ResourceKey.For("stf.attendance.field.why");
    public static readonly ResourceKey HintWhy = ResourceKey.For("stf.attendance.hint.why");
    /// <summary>
    /// HoursLabel is in Labels as hours_label; HoursStandard and the two duration keys are not.
    /// </summary>
    public static readonly ResourceKey HoursLabel = ResourceKey.For("stf.attendance.hours.label");
    public static readonly ResourceKey HoursStandard = ResourceKey.For("stf.attendance.hours.standard");
    public static readonly ResourceKey DurationHours = ResourceKey.For("stf.attendance.duration.hours");
    public static readonly ResourceKey DurationHoursMinutes = ResourceKey.For("stf.attendance.duration.hours_minutes");
    /// <summary>
    /// BreakAdd and BreakRemove are in Labels; none of the four source keys below are.
    /// </summary>
    public static readonly ResourceKey BreakAdd = ResourceKey.For("stf.attendance.break.add");
    public static readonly ResourceKey BreakRemove = ResourceKey.For("stf.attendance.break.remove");
    public static readonly ResourceKey SourceLine = ResourceKey.For("stf.attendance.source.line");
    public static readonly ResourceKey SourceHand = ResourceKey.For("stf.attendance.source.hand");
    public static readonly ResourceKey SourceNone = ResourceKey.For("stf.attendance.source.none");
    public static readonly ResourceKey SourceAudit = ResourceKey.For("stf.attendance.source.audit");

    /// <summary>
    /// No pay key from PayLead to WorkingHour is in Labels.
    /// </summary>
    public static readonly ResourceKey PayLead = ResourceKey.For("stf.attendance.pay.lead");
    public static readonly ResourceKey PayOrdinary = ResourceKey.For("stf.attendance.pay.ordinary");
    public static readonly ResourceKey PayOvertimeMultiple = ResourceKey.For("stf.attendance.pay.overtime.multiple");
    public static readonly ResourceKey PayOvertimeFixed = ResourceKey.For("stf.attendance.pay.overtime.fixed");
    /// <summary>
    /// These four basis keys live under stf.attendance.pay.basis. They are separate from the member
    /// card's BasisMonth, BasisWeek, BasisDay and BasisHour, which use stf.member.basis, so editing
    /// one set's texts leaves the other's untouched.
    /// </summary>
    public static readonly ResourceKey BasisMonth = ResourceKey.For("stf.attendance.pay.basis.month");
    public static readonly ResourceKey BasisWeek = ResourceKey.For("stf.attendance.pay.basis.week");
    public static readonly ResourceKey BasisDay = ResourceKey.For("stf.attendance.pay.basis.day");
    public static readonly ResourceKey BasisHour = ResourceKey.For("stf.attendance.pay.basis.hour");
    public static readonly ResourceKey PayTaken = ResourceKey.For("stf.attendance.pay.taken");
    public static readonly ResourceKey PayAdded = ResourceKey.For("stf.attendance.pay.added");
    /// <summary>
    /// Only fixed, day and hour working keys exist here; there is no week or month one, unlike the
    /// four basis keys above.
    /// </summary>
    public static readonly ResourceKey WorkingFixed = ResourceKey.For("stf.attendance.pay.working.fixed");
    public static readonly ResourceKey WorkingDay = ResourceKey.For("stf.attendance.pay.working.day");
    public static readonly ResourceKey WorkingHour = ResourceKey.For("stf.attendance.pay.working.hour");

    /// <summary>
    /// These five keys share stf.attendance.paid with PaidTitle but, unlike it, are not in Labels.
    /// </summary>
    public static readonly ResourceKey PaidLead = ResourceKey.For("stf.attendance.paid.lead");
    public static readonly ResourceKey PaidTextPaid = ResourceKey.For("stf.attendance.paid.text.paid");
    public static readonly ResourceKey PaidTextUnpaid = ResourceKey.For("stf.attendance.paid.text.unpaid");
    public static readonly ResourceKey PaidCarriedMoney = ResourceKey.For("stf.attendance.paid.carried.money");
    public static readonly ResourceKey PaidCarriedNoMoney = ResourceKey.For("stf.attendance.paid.carried.no_money");

    /// <summary>
    /// AuditTitle is in Labels; AuditLine and AuditNeeds are not.
    /// </summary>
    public static readonly ResourceKey AuditTitle = ResourceKey.For("stf.attendance.audit.title");
    public static readonly ResourceKey AuditLine = ResourceKey.For("stf.attendance.audit.line");
    public static readonly ResourceKey AuditNeeds = ResourceKey.For("stf.attendance.audit.needs");

    public static readonly ResourceKey StatusNotMarked = ResourceKey.For("stf.attendance.status.not_marked");
    /// <summary>
    /// SaveDay and ChangeDay are in Labels as save_day and change_day; SaveFailed and PanelNothing
    /// are not.
    /// </summary>
    public static readonly ResourceKey SaveDay = ResourceKey.For("stf.attendance.save_day");
    public static readonly ResourceKey ChangeDay = ResourceKey.For("stf.attendance.change_day");
    public static readonly ResourceKey SaveFailed = ResourceKey.For("stf.attendance.save.failed");
    /// <summary>
    /// Static initialisers run in textual order, so every field above is assigned before the Labels
    /// initialiser below reads it. Moving Labels above a field it names would store that field's
    /// default value instead. Labels is built with indexer assignments, so a repeated markup name
    /// would keep the later value rather than throw. Lookups use the default string comparer, which
    /// is ordinal and case-sensitive.
    /// </summary>
    public static readonly ResourceKey PanelNothing = ResourceKey.For("stf.attendance.panel.nothing");

    /// <summary>The keys the screen's markup looks up, by the name it uses for each.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["tab_today"] = TabToday,
        ["tab_register"] = TabRegister,
        ["tabs_name"] = TabsName,
        ["close"] = Close,
        ["cancel"] = Cancel,
        ["today_previous"] = TodayPrevious,
        ["today_next"] = TodayNext,
        ["today_go_today"] = TodayGoToday,
        ["today_date"] = TodayDateName,
        ["today_calendar"] = TodayCalendar,
        ["today_mark_everyone"] = MarkEveryone,
        ["tile_in_now"] = TileInNow,
        ["tile_absent"] = TileAbsent,
        ["tile_not_marked"] = TileNotMarked,
        ["today_column_person"] = TodayColumnPerson,
        ["today_column_today"] = TodayColumnToday,
        ["today_column_came_in"] = TodayColumnCameIn,
        ["today_column_left"] = TodayColumnLeft,
        ["today_column_note"] = TodayColumnNote,
        ["today_came_in_now"] = CameInNow,
        ["today_left_now"] = LeftNow,
        ["dash"] = Dash,
        ["today_status_placeholder"] = StatusPlaceholder,
        ["today_empty"] = TodayEmpty,
        ["strip_left_at"] = StripLeftAt,
        ["strip_save"] = StripSave,
        ["strip_time_name"] = StripTimeName,
        ["confirm_title"] = ConfirmTitle,
        ["confirm_note"] = ConfirmNote,
        ["confirm_go"] = ConfirmGo,
        ["register_previous"] = RegisterPrevious,
        ["register_next"] = RegisterNext,
        ["register_month"] = RegisterMonthName,
        ["register_hint"] = RegisterHint,
        ["register_column_person"] = RegisterColumnPerson,
        ["register_total_present"] = RegisterPresent,
        ["register_total_absent"] = RegisterAbsent,
        ["register_total_leave"] = RegisterLeave,
        ["register_total_unmarked"] = RegisterUnmarked,
        ["register_total_hours"] = RegisterHours,
        ["register_legend_paid"] = LegendPaid,
        ["day_subtitle"] = DaySubtitle,
        ["paid_title"] = PaidTitle,
        ["day_pill_free"] = PillFree,
        ["field_status"] = FieldStatus,
        ["field_came_in"] = FieldCameIn,
        ["field_left"] = FieldLeft,
        ["field_came_back"] = FieldCameBack,
        ["field_left_again"] = FieldLeftAgain,
        ["field_note"] = FieldNote,
        ["field_why"] = FieldWhy,
        ["hint_why"] = HintWhy,
        ["hours_label"] = HoursLabel,
        ["break_add"] = BreakAdd,
        ["break_remove"] = BreakRemove,
        ["audit_title"] = AuditTitle,
        ["save_day"] = SaveDay,
        ["change_day"] = ChangeDay,
    };
}
