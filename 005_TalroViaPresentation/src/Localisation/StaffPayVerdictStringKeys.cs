/*
 * Holds the verdict keys for pay corrections as static readonly ResourceKey fields, each created
 * once by ResourceKey.For from a string under "stf.verdict." when the class is first used. Unlike
 * the setup keys, this class has no name-to-key map, so a verdict's text is reached only through
 * its field, and adding a verdict means adding one field here.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Verdict string vocabulary for the pay surface: the kinds a date-range
/// correction reports and the Staff page renders.
/// </summary>
[EditionFeature(Feature.StaffScheduling)]
public static class StaffPayVerdictStringKeys
{
    /// <summary>
    /// Each string is the field name in lower snake case after the prefix, so DatedInsidePaidRange
    /// becomes "dated_inside_paid_range". ResourceKey.For receives only the string, so renaming a
    /// field leaves the key as it was, while editing the string changes it; keep the two in step
    /// when adding a verdict.
    /// </summary>
    public static readonly ResourceKey NoChange = ResourceKey.For("stf.verdict.no_change");
    public static readonly ResourceKey NotCoordinator = ResourceKey.For("stf.verdict.not_coordinator");
    public static readonly ResourceKey UnknownPerson = ResourceKey.For("stf.verdict.unknown_person");
    public static readonly ResourceKey BeforeJoining = ResourceKey.For("stf.verdict.before_joining");
    public static readonly ResourceKey AfterLeaving = ResourceKey.For("stf.verdict.after_leaving");
    public static readonly ResourceKey FutureNotPresent = ResourceKey.For("stf.verdict.future_not_present");
    public static readonly ResourceKey OwnPastDay = ResourceKey.For("stf.verdict.own_past_day");
    public static readonly ResourceKey PastNeedsPermission = ResourceKey.For("stf.verdict.past_needs_permission");
    public static readonly ResourceKey InvalidTimes = ResourceKey.For("stf.verdict.invalid_times");
    public static readonly ResourceKey AlreadyIn = ResourceKey.For("stf.verdict.already_in");
    public static readonly ResourceKey NotIn = ResourceKey.For("stf.verdict.not_in");
    public static readonly ResourceKey NoteTooLong = ResourceKey.For("stf.verdict.note_too_long");
    public static readonly ResourceKey OwnPay = ResourceKey.For("stf.verdict.own_pay");
    public static readonly ResourceKey InvalidPay = ResourceKey.For("stf.verdict.invalid_pay");
    public static readonly ResourceKey DatedInsidePaidRange = ResourceKey.For("stf.verdict.dated_inside_paid_range");
    public static readonly ResourceKey InvalidProfile = ResourceKey.For("stf.verdict.invalid_profile");
    public static readonly ResourceKey InvalidRules = ResourceKey.For("stf.verdict.invalid_rules");
    public static readonly ResourceKey InvalidHoliday = ResourceKey.For("stf.verdict.invalid_holiday");
    public static readonly ResourceKey UnknownHoliday = ResourceKey.For("stf.verdict.unknown_holiday");
    public static readonly ResourceKey AlreadyRemoved = ResourceKey.For("stf.verdict.already_removed");
    public static readonly ResourceKey InvalidStatus = ResourceKey.For("stf.verdict.invalid_status");
}
