/*
 * Holds one staff member's attendance entry for a given day. Identity, day, entry minute and
 * display texts are fixed at construction, while the leave time being entered, an error message
 * and a busy flag change afterwards. Error and busy are set from outside, and each raises the
 * properties derived from it.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.SalesAttendance)]
public sealed class MissingExitStripViewModel : AttendanceRowBase
{
    private TimeOnly? leftValue;
    private bool busy;
    private string leftText = string.Empty;
    private string error = string.Empty;

    public MissingExitStripViewModel(
        Guid staffUid, string name, DateOnly day, int entryMinute,
        string lead, string text, bool canFix, Guid requestUid,
        TimeRule rule, MissingExitWords words)
    {
        StaffUid = staffUid;
        Name = name;
        Day = day;
        EntryMinute = entryMinute;
        Lead = lead;
        Text = text;
        CanFix = canFix;
        RequestUid = requestUid;
        Rule = rule;
        Words = words;
    }

    public Guid StaffUid { get; }
    public string Name { get; }
    public DateOnly Day { get; }
    public int EntryMinute { get; }
    public string Lead { get; }
    public string Text { get; }
    /// <summary>
    /// Text prefixed by one space, so "Done" becomes " Done".
    /// </summary>
    public string Remainder => " " + Text;
    public bool CanFix { get; }
    public bool CannotFix => !CanFix;
    public Guid RequestUid { get; }
    public TimeRule Rule { get; }
    public MissingExitWords Words { get; }

    public string LeftText
    {
        get => leftText;
        set { leftText = value ?? string.Empty; Raise(nameof(LeftText)); }
    }

    public TimeOnly? LeftValue
    {
        get => leftValue;
        // There is no equality guard: every set raises, even with the same value, and no callback
        // runs.
        set { leftValue = value; Raise(nameof(LeftValue)); }
    }

    public string Error => error;
    public bool HasError => error.Length > 0;
    public bool IsIdle => !busy;

    public void SetError(string message)
    {
        // An empty message clears the error, since HasError tests the length.
        error = message;
        Raise(nameof(Error));
        Raise(nameof(HasError));
    }

    public void SetBusy(bool isBusy)
    {
        busy = isBusy;
        Raise(nameof(IsIdle));
    }
}
