/*
 * Holds the localisation keys for the pay setup screen as static readonly ResourceKey fields, each
 * built by ResourceKey.For from a dotted "stf.setup." string. They are grouped roughly as the
 * screen is laid out: header and tabs, the rules cards and their examples, refusals and save
 * outcomes, the holidays list, the add dialog, the remove dialog, weekday names, list joins and
 * change attribution. The Labels property then maps short snake_case names to a subset of those
 * fields, plus CommonStringKeys.Required, so a caller holding only a name string can find its key.
 * Because Labels is declared after every field, it is initialised after them and sees them already
 * assigned.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// String vocabulary for the pay setup surface: the expected week in
/// hours or split shifts, the holidays the period must compensate, and which
/// hours count as overtime.
/// </summary>
[EditionFeature(Feature.StaffScheduling)]
public static class StaffSetupStringKeys
{
    /// <summary>
    /// Labels reads these fields in its own initializer, and C# runs static initializers in textual
    /// order. Any field that Labels refers to must therefore stay declared above it; declaring
    /// Labels first would capture the fields' default values instead of the keys.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("stf.setup.title");
    public static readonly ResourceKey Unsaved = ResourceKey.For("stf.setup.unsaved");
    public static readonly ResourceKey Cancel = ResourceKey.For("stf.setup.cancel");
    public static readonly ResourceKey Save = ResourceKey.For("stf.setup.save");
    public static readonly ResourceKey TabRules = ResourceKey.For("stf.setup.tab.rules");
    public static readonly ResourceKey TabHolidays = ResourceKey.For("stf.setup.tab.holidays");

    /// <summary>
    /// The keys from here down to HolidayWorkName belong to the rules tab. Labels exposes only part
    /// of them and leaves out the calendar split texts, most example lines and the two holiday-work
    /// choices.
    /// </summary>
    public static readonly ResourceKey CardSplit = ResourceKey.For("stf.setup.card.split");
    public static readonly ResourceKey CardHours = ResourceKey.For("stf.setup.card.hours");
    public static readonly ResourceKey WeeklyTitle = ResourceKey.For("stf.setup.weekly.title");
    public static readonly ResourceKey WeeklyText = ResourceKey.For("stf.setup.weekly.text");
    public static readonly ResourceKey WeeklyName = ResourceKey.For("stf.setup.weekly.name");
    public static readonly ResourceKey WeekStartText = ResourceKey.For("stf.setup.week_start.text");
    public static readonly ResourceKey SplitFixedTitle = ResourceKey.For("stf.setup.split.fixed.title");
    public static readonly ResourceKey SplitFixedText = ResourceKey.For("stf.setup.split.fixed.text");
    /// <summary>
    /// Each calendar title and text comes in a plain form and a None form, and ExampleMonth and
    /// ExampleMonthNone below pair up the same way. Neither form is in Labels, so whatever chooses
    /// between them has to use these fields directly.
    /// </summary>
    public static readonly ResourceKey SplitCalendarTitle = ResourceKey.For("stf.setup.split.calendar.title");
    public static readonly ResourceKey SplitCalendarTitleNone = ResourceKey.For("stf.setup.split.calendar.title_none");
    public static readonly ResourceKey SplitCalendarText = ResourceKey.For("stf.setup.split.calendar.text");
    public static readonly ResourceKey SplitCalendarTextNone = ResourceKey.For("stf.setup.split.calendar.text_none");
    public static readonly ResourceKey SplitName = ResourceKey.For("stf.setup.split.name");
    public static readonly ResourceKey ExampleLead = ResourceKey.For("stf.setup.example.lead");
    public static readonly ResourceKey ExampleIntro = ResourceKey.For("stf.setup.example.intro");
    public static readonly ResourceKey ExampleFixed = ResourceKey.For("stf.setup.example.fixed");
    public static readonly ResourceKey ExampleOff = ResourceKey.For("stf.setup.example.off");
    public static readonly ResourceKey ExampleEvery = ResourceKey.For("stf.setup.example.every");
    public static readonly ResourceKey ExampleMonth = ResourceKey.For("stf.setup.example.month");
    public static readonly ResourceKey ExampleMonthNone = ResourceKey.For("stf.setup.example.month_none");
    public static readonly ResourceKey ExampleRate = ResourceKey.For("stf.setup.example.rate");
    public static readonly ResourceKey HoursStandardTitle = ResourceKey.For("stf.setup.hours.standard.title");
    public static readonly ResourceKey HoursStandardText = ResourceKey.For("stf.setup.hours.standard.text");
    public static readonly ResourceKey HoursHalfTitle = ResourceKey.For("stf.setup.hours.half.title");
    public static readonly ResourceKey HoursHalfText = ResourceKey.For("stf.setup.hours.half.text");
    public static readonly ResourceKey HoursUnit = ResourceKey.For("stf.setup.hours.unit");
    public static readonly ResourceKey HoursStandardName = ResourceKey.For("stf.setup.hours.standard.name");
    public static readonly ResourceKey HoursHalfName = ResourceKey.For("stf.setup.hours.half.name");
    public static readonly ResourceKey HolidayWorkTitle = ResourceKey.For("stf.setup.holiday_work.title");
    public static readonly ResourceKey HolidayWorkText = ResourceKey.For("stf.setup.holiday_work.text");
    public static readonly ResourceKey HolidayWorkNone = ResourceKey.For("stf.setup.holiday_work.none");
    public static readonly ResourceKey HolidayWorkExtra = ResourceKey.For("stf.setup.holiday_work.extra");
    public static readonly ResourceKey HolidayWorkName = ResourceKey.For("stf.setup.holiday_work.name");

    public static readonly ResourceKey RulesNote = ResourceKey.For("stf.setup.rules.note");
    /// <summary>
    /// The Refuse* keys, the Saved and NothingChanged outcomes, the three Refused* keys and
    /// LoadFailed are absent from Labels, so they can be reached only through their fields.
    /// </summary>
    public static readonly ResourceKey RefuseHours = ResourceKey.For("stf.setup.refuse.hours");
    public static readonly ResourceKey RefuseHoursRange = ResourceKey.For("stf.setup.refuse.hours_range");
    public static readonly ResourceKey RefuseHalfLonger = ResourceKey.For("stf.setup.refuse.half_longer");
    public static readonly ResourceKey RefuseNoWorkingDay = ResourceKey.For("stf.setup.refuse.no_working_day");
    public static readonly ResourceKey Saved = ResourceKey.For("stf.setup.saved");
    public static readonly ResourceKey NothingChanged = ResourceKey.For("stf.setup.nothing_changed");
    /// <summary>
    /// These strings use the segment "refused", while the input checks above use "refuse", so a
    /// text search for one won't find the other.
    /// </summary>
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("stf.setup.refused.not_permitted");
    public static readonly ResourceKey RefusedLocked = ResourceKey.For("stf.setup.refused.locked");
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("stf.setup.refused.failed");
    public static readonly ResourceKey LoadFailed = ResourceKey.For("stf.setup.load_failed");

    /// <summary>
    /// The holidays tab keys begin here. The title, add button, note, the three column headers,
    /// RowRemove, the empty text, ShowRemoved and MoonLead are in Labels; the rest are not.
    /// </summary>
    public static readonly ResourceKey HolidaysTitle = ResourceKey.For("stf.setup.holidays.title");
    public static readonly ResourceKey HolidaysAdd = ResourceKey.For("stf.setup.holidays.add");
    public static readonly ResourceKey HolidaysNote = ResourceKey.For("stf.setup.holidays.note");
    public static readonly ResourceKey ColumnDay = ResourceKey.For("stf.setup.column.day");
    public static readonly ResourceKey ColumnHoliday = ResourceKey.For("stf.setup.column.holiday");
    public static readonly ResourceKey ColumnHow = ResourceKey.For("stf.setup.column.how");
    public static readonly ResourceKey RowRemove = ResourceKey.For("stf.setup.row.remove");
    /// <summary>
    /// Unlike RowRemove, this key is not in Labels.
    /// </summary>
    public static readonly ResourceKey RowRemoveName = ResourceKey.For("stf.setup.row.remove_name");
    public static readonly ResourceKey HolidaysEmpty = ResourceKey.For("stf.setup.holidays.empty");
    /// <summary>
    /// Its Labels name is "show_removed", but its string is "stf.setup.holidays.show_removed". A
    /// Labels name can't be turned into a key string by prefixing alone, so go through Labels.
    /// </summary>
    public static readonly ResourceKey ShowRemoved = ResourceKey.For("stf.setup.holidays.show_removed");
    /// <summary>
    /// Field names don't always mirror their strings: RangeOf is "holidays.range" and OriginByName
    /// is "origin.by". Search by the string when tracing a resource entry.
    /// </summary>
    public static readonly ResourceKey RangeOf = ResourceKey.For("stf.setup.holidays.range");
    public static readonly ResourceKey OriginByYou = ResourceKey.For("stf.setup.origin.you");
    public static readonly ResourceKey OriginByName = ResourceKey.For("stf.setup.origin.by");
    public static readonly ResourceKey OriginRemoved = ResourceKey.For("stf.setup.origin.removed");
    public static readonly ResourceKey MoonLead = ResourceKey.For("stf.setup.moon.lead");
    public static readonly ResourceKey MoonText = ResourceKey.For("stf.setup.moon.text");

    /// <summary>
    /// For the add dialog, the fields up to AddSave are in Labels, together with "required", which
    /// comes from CommonStringKeys rather than from this class. The AddRefuse* messages and
    /// AddAdded are not in Labels.
    /// </summary>
    public static readonly ResourceKey AddTitle = ResourceKey.For("stf.setup.add.title");
    public static readonly ResourceKey AddSubtitle = ResourceKey.For("stf.setup.add.subtitle");
    public static readonly ResourceKey AddName = ResourceKey.For("stf.setup.add.name");
    public static readonly ResourceKey AddFirst = ResourceKey.For("stf.setup.add.first");
    public static readonly ResourceKey AddLast = ResourceKey.For("stf.setup.add.last");
    public static readonly ResourceKey AddLastHint = ResourceKey.For("stf.setup.add.last_hint");
    public static readonly ResourceKey AddSave = ResourceKey.For("stf.setup.add.save");
    public static readonly ResourceKey AddRefuseName = ResourceKey.For("stf.setup.add.refuse_name");
    public static readonly ResourceKey AddRefuseDate = ResourceKey.For("stf.setup.add.refuse_date");
    public static readonly ResourceKey AddRefuseOrder = ResourceKey.For("stf.setup.add.refuse_order");
    public static readonly ResourceKey AddRefuseLong = ResourceKey.For("stf.setup.add.refuse_long");
    public static readonly ResourceKey AddAdded = ResourceKey.For("stf.setup.add.added");

    /// <summary>
    /// Of the remove dialog keys, only RemoveConsequence, RemoveKeep, RemoveKeepLine and RemoveHint
    /// are in Labels. The title, the question, the three RemoveReason* options and the done and
    /// failed messages are reached through their fields.
    /// </summary>
    public static readonly ResourceKey RemoveTitle = ResourceKey.For("stf.setup.remove.title");
    public static readonly ResourceKey RemoveQuestion = ResourceKey.For("stf.setup.remove.question");
    public static readonly ResourceKey RemoveConsequence = ResourceKey.For("stf.setup.remove.consequence");
    public static readonly ResourceKey RemoveKeep = ResourceKey.For("stf.setup.remove.keep");
    public static readonly ResourceKey RemoveKeepLine = ResourceKey.For("stf.setup.remove.keep_line");
    public static readonly ResourceKey RemoveHint = ResourceKey.For("stf.setup.remove.hint");
    public static readonly ResourceKey RemoveReasonMistake = ResourceKey.For("stf.setup.remove.reason.mistake");
    public static readonly ResourceKey RemoveReasonOpen = ResourceKey.For("stf.setup.remove.reason.open");
    public static readonly ResourceKey RemoveReasonDate = ResourceKey.For("stf.setup.remove.reason.date");
    public static readonly ResourceKey RemoveDone = ResourceKey.For("stf.setup.remove.done");
    public static readonly ResourceKey RemoveFailed = ResourceKey.For("stf.setup.remove.failed");

    // Weekday names for weekly rows and the split table.
    public static readonly ResourceKey Day0Plural = ResourceKey.For("stf.setup.weekday.plural.0");
    /// <summary>
    /// There are seven keys, with the digits 0 through 6 in their strings. Nothing here says which
    /// weekday 0 is, so code that picks one by a day number must agree on that numbering with
    /// whatever produces the number. None of these keys is in Labels.
    /// </summary>
    public static readonly ResourceKey Day1Plural = ResourceKey.For("stf.setup.weekday.plural.1");
    public static readonly ResourceKey Day2Plural = ResourceKey.For("stf.setup.weekday.plural.2");
    public static readonly ResourceKey Day3Plural = ResourceKey.For("stf.setup.weekday.plural.3");
    public static readonly ResourceKey Day4Plural = ResourceKey.For("stf.setup.weekday.plural.4");
    public static readonly ResourceKey Day5Plural = ResourceKey.For("stf.setup.weekday.plural.5");
    public static readonly ResourceKey Day6Plural = ResourceKey.For("stf.setup.weekday.plural.6");

    // List joins for grouping day names.
    public static readonly ResourceKey JoinPair = ResourceKey.For("stf.setup.join.pair");
    /// <summary>
    /// Only the keys live here; how day names are grouped is decided by the code that reads them.
    /// None of the join keys appears in Labels.
    /// </summary>
    public static readonly ResourceKey JoinLast = ResourceKey.For("stf.setup.join.last");
    public static readonly ResourceKey JoinSeparator = ResourceKey.For("stf.setup.join.separator");

    // Who last changed an existing row, and when.
    public static readonly ResourceKey ChangedBy = ResourceKey.For("stf.setup.changed.by");
    /// <summary>
    /// This is the last field declared, so it is still initialised before Labels; ChangedBy and
    /// ChangedOn are not in Labels. Labels is filled with index initializers, which call the
    /// Dictionary setter, so a repeated name silently keeps the last key instead of throwing. The
    /// dictionary uses the default string comparer, which is ordinal and case-sensitive, so "Title"
    /// won't find "title". A missing name throws on the indexer but returns false from TryGetValue.
    /// </summary>
    public static readonly ResourceKey ChangedOn = ResourceKey.For("stf.setup.changed.on");

    /// <summary>XAML key names → keys.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["title"] = Title,
            ["unsaved"] = Unsaved,
            ["cancel"] = Cancel,
            ["save"] = Save,
            ["tab_rules"] = TabRules,
            ["tab_holidays"] = TabHolidays,
            ["card_split"] = CardSplit,
            ["card_hours"] = CardHours,
            ["weekly_title"] = WeeklyTitle,
            ["weekly_text"] = WeeklyText,
            ["weekly_name"] = WeeklyName,
            ["week_start_text"] = WeekStartText,
            ["split_fixed_title"] = SplitFixedTitle,
            ["split_fixed_text"] = SplitFixedText,
            ["split_name"] = SplitName,
            ["example_lead"] = ExampleLead,
            ["example_every"] = ExampleEvery,
            ["hours_standard_title"] = HoursStandardTitle,
            ["hours_standard_text"] = HoursStandardText,
            ["hours_half_title"] = HoursHalfTitle,
            ["hours_half_text"] = HoursHalfText,
            ["hours_unit"] = HoursUnit,
            ["hours_standard_name"] = HoursStandardName,
            ["hours_half_name"] = HoursHalfName,
            ["holiday_work_title"] = HolidayWorkTitle,
            ["holiday_work_text"] = HolidayWorkText,
            ["holiday_work_name"] = HolidayWorkName,
            ["rules_note"] = RulesNote,
            ["holidays_title"] = HolidaysTitle,
            ["holidays_add"] = HolidaysAdd,
            ["holidays_note"] = HolidaysNote,
            ["column_day"] = ColumnDay,
            ["column_holiday"] = ColumnHoliday,
            ["column_how"] = ColumnHow,
            ["row_remove"] = RowRemove,
            ["holidays_empty"] = HolidaysEmpty,
            ["show_removed"] = ShowRemoved,
            ["moon_lead"] = MoonLead,
            ["add_title"] = AddTitle,
            ["add_subtitle"] = AddSubtitle,
            ["add_name"] = AddName,
            ["add_first"] = AddFirst,
            ["add_last"] = AddLast,
            ["add_last_hint"] = AddLastHint,
            ["required"] = CommonStringKeys.Required,
            ["add_save"] = AddSave,
            ["remove_consequence"] = RemoveConsequence,
            ["remove_keep"] = RemoveKeep,
            ["remove_keep_line"] = RemoveKeepLine,
            ["remove_hint"] = RemoveHint,
        };
}
