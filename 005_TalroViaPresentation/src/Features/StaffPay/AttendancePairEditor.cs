using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One arrival / departure pair, held as two independent text boxes. The row may hold neither,
/// one, or both; the arrival may be time-less while the departure carries a time.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class AttendancePairEditor : AttendanceRowBase
{
    private readonly Action changed;
    private string cameInText = string.Empty;
    private string leftText = string.Empty;
    private TimeOnly? cameInValue;
    private TimeOnly? leftValue;

    public AttendancePairEditor(int index, string cameInLabel, string leftLabel, TimeRule rule,
                                string placeholder, string removeName, bool isEditable, Action changed)
    {
        Index = index;
        CameInLabel = cameInLabel;
        LeftLabel = leftLabel;
        Rule = rule;
        Placeholder = placeholder;
        RemoveName = removeName;
        IsEditable = isEditable;
        this.changed = changed;
    }

    public int Index { get; }
    public string CameInLabel { get; }
    public string LeftLabel { get; }
    public TimeRule Rule { get; }
    public string Placeholder { get; }
    public string RemoveName { get; }
    public bool IsEditable { get; }

    /// <summary>The first row is required, so only extras carry the bin.</summary>
    public bool CanRemove => Index > 0 && IsEditable;

    /// <summary>
    /// What the arrival box SHOWS. A partial entry stays here even when it is not yet a time, so
    /// nothing is reformatted under the cashier's fingers.
    /// </summary>
    public string CameInText
    {
        get => cameInText;
        // The text setter never calls changed; only a change in the parsed value counts as an
        // edit.
        set { cameInText = value ?? string.Empty; Raise(nameof(CameInText)); }
    }

    /// <summary>What the arrival box READS; empty when it is not yet a valid time.</summary>
    public TimeOnly? CameInValue
    {
        get => cameInValue;
        set
        {
            // Repeated writes of the same value are ignored, so changed runs only on a real
            // change, not on every keystroke that leaves the time unchanged.
            if (cameInValue == value) return;
            cameInValue = value;
            Raise(nameof(CameInValue));
            changed();
        }
    }

    public string LeftText
    {
        get => leftText;
        set { leftText = value ?? string.Empty; Raise(nameof(LeftText)); }
    }

    public TimeOnly? LeftValue
    {
        get => leftValue;
        set
        {
            if (leftValue == value) return;
            leftValue = value;
            Raise(nameof(LeftValue));
            changed();
        }
    }

    /// <summary>Fill both boxes from stored minutes.</summary>
    public void Set(int? cameIn, int? left, AttendanceWording wording)
    {
        // Value and text are filled from the same minutes, so both boxes agree after a load.
        cameInValue = cameIn is { } a ? AttendanceWording.TimeOf(a) : null;
        cameInText = cameIn is { } b ? wording.Time(b) : string.Empty;
        leftValue = left is { } c ? AttendanceWording.TimeOf(c) : null;
        leftText = left is { } d ? wording.Time(d) : string.Empty;

        // Set writes the fields directly, bypassing the setters, so the changed callback does not
        // fire when a row is loaded; only the raise here notifies the view.
        RaiseEverything();
    }

    /// <summary>
    /// Read both boxes back as stored minutes. A departure earlier than its arrival was keyed on
    /// the next morning, so it rolls forward by a day.
    /// </summary>
    public bool TryRead(AttendanceWording wording, out DayPair pair)
    {
        pair = default;

        // Either box failing to parse fails the whole read and leaves pair at default; a blank box
        // still reads as a null minute.
        if (!TryMinute(cameInText, cameInValue, wording, out int? cameIn)) return false;
        if (!TryMinute(leftText, leftValue, wording, out int? left)) return false;

        // Both present and departure below arrival means next day: arrival 1320 (22:00) and
        // departure 90 (01:30) stores departure as 1530. Equal minutes do not roll, so a
        // zero-length shift stays zero.
        if (cameIn is { } a && left is { } l && l < a) left = l + 1440;
        pair = new DayPair(cameIn, left);
        return true;
    }

    /// <summary>
    /// One box as a minute of the day: the picked time when there is one, else the typed text
    /// read by the page's time rule; a blank box is a null minute, text that is not a time fails.
    /// </summary>
    private static bool TryMinute(string text, TimeOnly? value, AttendanceWording wording, out int? minute)
    {
        minute = null;
        if (value is { } picked)
        {
            minute = picked.Hour * 60 + picked.Minute;
            return true;
        }

        if ((text ?? string.Empty).Trim().Length == 0)
        {
            return true;
        }

        if (!wording.TimeRule.TryRead(text!, out var typed))
        {
            return false;
        }

        minute = typed.Hour * 60 + typed.Minute;
        return true;
    }
}
