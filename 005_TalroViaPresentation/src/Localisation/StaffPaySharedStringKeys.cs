using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Strings that more than one staff pay screen asks for, used in more than one place: a day's
/// status shown on its own, a day's mark shown on its own, and a few smaller pieces of
/// replacement text.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPaySharedStringKeys
{
    // The status a whole day takes: what it was ticked as.

    /// <summary>The day ticked present (stf.shared.status.present).</summary>
    public static readonly ResourceKey StatusPresent = ResourceKey.For("stf.shared.status.present");

    /// <summary>The day ticked half a day (stf.shared.status.half_day).</summary>
    public static readonly ResourceKey StatusHalfDay = ResourceKey.For("stf.shared.status.half_day");

    /// <summary>The day ticked absent (stf.shared.status.absent).</summary>
    public static readonly ResourceKey StatusAbsent = ResourceKey.For("stf.shared.status.absent");

    /// <summary>The day ticked leave (stf.shared.status.leave).</summary>
#pragma warning disable CA1720 // "leave" is the established shift-mark term; this is not a .NET construct.
    public static readonly ResourceKey StatusLeave = ResourceKey.For("stf.shared.status.leave");
#pragma warning restore CA1720

    // The letter a day is marked with on the month calendar.

    /// <summary>Letter shown for a present day (stf.shared.mark.letter.present).</summary>
    public static readonly ResourceKey LetterPresent = ResourceKey.For("stf.shared.mark.letter.present");

    /// <summary>Letter shown for a half day (stf.shared.mark.letter.half_day).</summary>
    public static readonly ResourceKey LetterHalfDay = ResourceKey.For("stf.shared.mark.letter.half_day");

    /// <summary>Letter shown for an absent day (stf.shared.mark.letter.absent).</summary>
    public static readonly ResourceKey LetterAbsent = ResourceKey.For("stf.shared.mark.letter.absent");

    /// <summary>Letter shown for a leave day (stf.shared.mark.letter.leave).</summary>
#pragma warning disable CA1720 // "leave" is the established shift-mark term; this is not a .NET construct.
    public static readonly ResourceKey LetterLeave = ResourceKey.For("stf.shared.mark.letter.leave");
#pragma warning restore CA1720

    /// <summary>Letter shown for a week-off day (stf.shared.mark.letter.week_off).</summary>
    public static readonly ResourceKey LetterWeekOff = ResourceKey.For("stf.shared.mark.letter.week_off");

    /// <summary>Letter shown for a holiday (stf.shared.mark.letter.holiday).</summary>
    public static readonly ResourceKey LetterHoliday = ResourceKey.For("stf.shared.mark.letter.holiday");

    /// <summary>
    /// Letter shown for a day nothing's been marked on yet, when such days count as worked
    /// (stf.shared.mark.letter.not_marked).
    /// </summary>
    public static readonly ResourceKey LetterNotMarked = ResourceKey.For("stf.shared.mark.letter.not_marked");

    // What each kind of day is, written out as a short name in a sentence where the letter
    // would be too short to read on its own.

    /// <summary>A present day, written out in a sentence (stf.shared.mark.name.present).</summary>
    public static readonly ResourceKey NamePresent = ResourceKey.For("stf.shared.mark.name.present");

    /// <summary>A half day, written out in a sentence (stf.shared.mark.name.half_day).</summary>
    public static readonly ResourceKey NameHalfDay = ResourceKey.For("stf.shared.mark.name.half_day");

    /// <summary>An absent day, written out in a sentence (stf.shared.mark.name.absent).</summary>
    public static readonly ResourceKey NameAbsent = ResourceKey.For("stf.shared.mark.name.absent");

    /// <summary>A leave day, written out in a sentence (stf.shared.mark.name.leave).</summary>
#pragma warning disable CA1720 // "leave" is the established shift-mark term; this is not a .NET construct.
    public static readonly ResourceKey NameLeave = ResourceKey.For("stf.shared.mark.name.leave");
#pragma warning restore CA1720

    /// <summary>A week-off day, written out in a sentence (stf.shared.mark.name.week_off).</summary>
    public static readonly ResourceKey NameWeekOff = ResourceKey.For("stf.shared.mark.name.week_off");

    /// <summary>A holiday, written out in a sentence (stf.shared.mark.name.holiday).</summary>
    public static readonly ResourceKey NameHoliday = ResourceKey.For("stf.shared.mark.name.holiday");

    /// <summary>
    /// A day nothing's been marked on, written out in a sentence, for a business that counts those
    /// as worked (stf.shared.mark.name.not_marked_counts).
    /// </summary>
    public static readonly ResourceKey NameNotMarkedCounts = ResourceKey.For("stf.shared.mark.name.not_marked_counts");

    /// <summary>
    /// A day nothing's been marked on, written out in a sentence, for a business that does not
    /// count those as worked (stf.shared.mark.name.not_marked_unpaid).
    /// </summary>
    public static readonly ResourceKey NameNotMarkedUnpaid = ResourceKey.For("stf.shared.mark.name.not_marked_unpaid");

    // Smaller pieces of replacement text.

    /// <summary>Text for a shift with no exit time (stf.shared.mark.no_exit).</summary>
    public static readonly ResourceKey NoExitTime = ResourceKey.For("stf.shared.mark.no_exit");

    /// <summary>
    /// Text for a day's mark that was changed after the month was paid
    /// (stf.shared.mark.changed_after_paid).
    /// </summary>
    public static readonly ResourceKey ChangedAfterPaid = ResourceKey.For("stf.shared.mark.changed_after_paid");

    /// <summary>The shape of a time, as an example under a time entry box (stf.shared.time.example).</summary>
    public static readonly ResourceKey TimeExample = ResourceKey.For("stf.shared.time.example");

    /// <summary>The word a time reads as while it's empty (stf.shared.time.not_set).</summary>
    public static readonly ResourceKey TimeNotSet = ResourceKey.For("stf.shared.time.not_set");

    /// <summary>The label for the group of weekdays setting (stf.shared.weekdays.group).</summary>
    public static readonly ResourceKey WeekdaysGroup = ResourceKey.For("stf.shared.weekdays.group");

    // --- Lookups ---------------------------------------------------------------------------------

    /// <summary>
    /// Turns a day's own status into the exact string labelling it on its own (status.present,
    /// status.half_day, status.absent, status.leave).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A status with no label.</exception>
    public static ResourceKey StatusLabel(DayStatusChoice status) => status switch
    {
        DayStatusChoice.Present => StatusPresent,
        DayStatusChoice.HalfDay => StatusHalfDay,
        DayStatusChoice.Absent => StatusAbsent,
        DayStatusChoice.Leave => StatusLeave,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "No label is defined for this status."),
    };

    /// <summary>
    /// Turns a day's digested bucket into the exact string its calendar mark reads as
    /// (mark.letter.present, mark.letter.half_day, mark.letter.absent, mark.letter.leave,
    /// mark.letter.week_off, mark.letter.holiday, mark.letter.not_marked).
    /// </summary>
    /// <returns>
    /// <see langword="null"/> for a day nothing's been marked on, when such days don't count
    /// as worked - that day has no letter at all.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">A bucket with no letter.</exception>
    public static ResourceKey? MarkLetter(DayMarkKind kind) => kind switch
    {
        DayMarkKind.Present => LetterPresent,
        DayMarkKind.HalfDay => LetterHalfDay,
        DayMarkKind.Absent => LetterAbsent,
        DayMarkKind.Leave => LetterLeave,
        DayMarkKind.WeekOff => LetterWeekOff,
        DayMarkKind.Holiday => LetterHoliday,
        DayMarkKind.NotMarkedCounts => LetterNotMarked,
        DayMarkKind.NotMarkedUnpaid => null,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "No letter is defined for this kind of day."),
    };

    /// <summary>
    /// Turns a day's digested bucket into the exact string it reads as written out in a sentence
    /// (mark.name.present, mark.name.half_day, mark.name.absent, mark.name.leave,
    /// mark.name.week_off, mark.name.holiday, mark.name.not_marked_counts, mark.name.not_marked_unpaid).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A bucket with no name.</exception>
    public static ResourceKey MarkName(DayMarkKind kind) => kind switch
    {
        DayMarkKind.Present => NamePresent,
        DayMarkKind.HalfDay => NameHalfDay,
        DayMarkKind.Absent => NameAbsent,
        DayMarkKind.Leave => NameLeave,
        DayMarkKind.WeekOff => NameWeekOff,
        DayMarkKind.Holiday => NameHoliday,
        DayMarkKind.NotMarkedCounts => NameNotMarkedCounts,
        DayMarkKind.NotMarkedUnpaid => NameNotMarkedUnpaid,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "No name is defined for this kind of day."),
    };
}
